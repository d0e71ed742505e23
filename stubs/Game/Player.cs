// Stand-in for the game's player, menus, creatures and item database (the game's own assemblies):
// the state the plugin reads, set by the stand-in game (StandIns.TheGame).
using UnityEngine;

namespace TheForest.Utils
{
    public static class LocalPlayer
    {
        public static bool IsInWorld { get; set; }
        public static bool IsInInventory { get; set; }
        public static Transform? Transform { get; set; }
        public static PlayerInventory? Inventory { get; set; }
        public static PlayerVitals? Vitals { get; set; }
    }

    public class PlayerInventory
    {
        public HeldItem? RightHandItem { get; set; }
    }

    public class HeldItem
    {
        public GameObject ItemObject { get; set; } = null!;
    }

    public class PlayerVitals
    {
        public Sons.StatSystem.HealthStat Health { get; set; } = new();
    }
}

namespace Sons.StatSystem
{
    public class HealthStat
    {
        public float _currentValue = 100f;
    }
}

namespace Sons.Gui
{
    public static class PauseMenu
    {
        public static bool IsActive { get; set; }
    }
}

namespace Sons.Ai.Vail
{
    // Marks a creature.
    public class VailActor : MonoBehaviour { }
}

namespace Sons.Items.Core
{
    [Flags]
    public enum ItemTypes { Weapon = 8, Ranged = 512 }

    public class ItemData
    {
        public int _id;
        public string _name = "";
        public ItemTypes _type;
    }

    public class ItemDatabaseManager
    {
        // Null until the game has made its database.
        public static ItemDatabaseManager? _instance;
        private readonly List<ItemData> _items;

        public ItemDatabaseManager(List<ItemData> items) => _items = items;

        public static List<ItemData>? Items => _instance?._items;
    }
}
