// Stand-in only: the game's side of a session, set up and played through plain calls, so that the
// example and the tests share one scene and one set of player actions.
using Ballistics;
using Sons.Ai.Vail;
using Sons.Gui;
using Sons.Items.Core;
using Sons.Weapon;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace StandIns;

public enum Kind { Bow, Gun, Thrown, Launcher, NotRanged }

public static class TheGame
{
    // A few items of each kind: launchers (rope gun, flare gun) and thrown items show the game's
    // own landing target while aimed; the stick is not ranged.
    public static readonly (string Name, Kind Kind)[] DefaultItems =
    {
        ("CraftedBow", Kind.Bow), ("TacticalBow", Kind.Bow), ("Crossbow", Kind.Gun), ("Rifle", Kind.Gun),
        ("Revolver", Kind.Gun), ("ShotgunPumpAction", Kind.Gun), ("StunGun", Kind.Gun), ("CraftedSpear", Kind.Thrown),
        ("Grenade", Kind.Thrown), ("SmallRock", Kind.Thrown), ("RopeGun", Kind.Launcher), ("Flare", Kind.Launcher),
        ("Stick", Kind.NotRanged),
    };

    private static readonly Dictionary<string, (GameObject Item, Kind Kind)> Items = new();
    private static Transform _eyes = null!;
    private static string _held = "";

    public static IEnumerable<string> ItemNames => Items.Keys;
    public static RangedWeapon? Weapon => _held == "" ? null : Items[_held].Item.GetComponent<RangedWeapon>();

    // Ground, the player with its main camera at eye height, the bullet handler and the item
    // database with an object in the player's hand for each item.
    public static void Start((string Name, Kind Kind)[]? items = null)
    {
        PauseMenu.IsActive = false;
        var ground = new GameObject("Ground");
        ground.AddComponent<BoxCollider>().size = new Vector3(2000, 2, 2000);
        ground.transform.position = new Vector3(0, -1, 0);
        new GameObject("BulletHandler").AddComponent<BulletHandler>();

        var player = new GameObject("LocalPlayer");
        var eyes = new GameObject("MainCamera") { tag = "MainCamera" };
        eyes.transform.SetParent(player.transform);
        eyes.transform.localPosition = new Vector3(0, 1.7f, 0);
        eyes.AddComponent<Camera>();
        eyes.AddComponent<HDAdditionalCameraData>();
        _eyes = eyes.transform;
        LocalPlayer.Transform = player.transform;
        LocalPlayer.IsInWorld = true;
        LocalPlayer.IsInInventory = false;
        LocalPlayer.Inventory = new PlayerInventory();
        LocalPlayer.Vitals = new PlayerVitals();

        Items.Clear();
        _held = "";
        var data = new List<ItemData>();
        foreach (var (name, kind) in items ?? DefaultItems)
        {
            var item = new ItemData { _id = data.Count + 1, _name = name, _type = kind == Kind.NotRanged ? ItemTypes.Weapon : ItemTypes.Weapon | ItemTypes.Ranged };
            data.Add(item);
            var go = MakeItem(item, kind, _eyes);
            go.SetActive(false);
            Items[name] = (go, kind);
        }
        ItemDatabaseManager._instance = new ItemDatabaseManager(data);
    }

    // An item's object: for a ranged item its weapon, controller and spawn point, and the game's
    // landing target for launchers and thrown items.
    public static GameObject MakeItem(ItemData item, Kind kind, Transform? hand)
    {
        var go = new GameObject(item._name);
        go.transform.SetParent(hand, false);
        if (kind == Kind.NotRanged)
            return go;
        var weapon = go.AddComponent<RangedWeapon>();
        weapon.ItemData = item;
        weapon._isLocalPlayer = hand != null;
        weapon._rangedWeaponController = kind == Kind.Bow ? go.AddComponent<BowWeaponController>() : go.AddComponent<RangedWeaponController>();
        var spawn = new GameObject("SpawnPoint").transform;
        spawn.SetParent(go.transform, false);
        spawn.localPosition = new Vector3(0.15f, -0.15f, 0.5f);
        weapon._projectilePhysicalSpawnPoint = spawn;
        weapon._projectile = weapon._simulatedBulletInfo = new ProjectileInfo { speed = kind switch { Kind.Bow => 50f, Kind.Gun => 200f, Kind.Thrown => 20f, _ => 40f } };
        if (kind != Kind.Thrown)
            weapon._ammo = new Ammo { _properties = { ProjectileInfo = weapon._projectile } };
        if (kind is Kind.Thrown or Kind.Launcher)
        {
            var target = new GameObject("ImpactTarget");
            target.transform.SetParent(go.transform, false);
            target.SetActive(false);
            weapon._impactTargetInstance = target;
            weapon._trajectoryPathInstance = target.AddComponent<LineRenderer>();
        }
        return go;
    }

    // An empty name empties the hand; false for a name the database does not hold.
    public static bool Hold(string name)
    {
        if (name != "" && !Items.ContainsKey(name))
            return false;
        Release();
        foreach (var (item, _) in Items.Values)
            item.SetActive(false);
        _held = name;
        LocalPlayer.Inventory!.RightHandItem = name == "" ? null : new HeldItem { ItemObject = Items[name].Item };
        LocalPlayer.Inventory.RightHandItem?.ItemObject.SetActive(true);
        return true;
    }

    // Degrees: yaw turns right, pitch looks up.
    public static void Look(float yaw, float pitch)
    {
        LocalPlayer.Transform!.rotation = Quaternion.Euler(0, yaw, 0);
        _eyes.localRotation = Quaternion.Euler(-pitch, 0, 0);
    }

    // A bow is drawn; any other ranged weapon is raised to aim.
    public static void Aim() => SetAim(true);

    public static void Release() => SetAim(false);

    private static void SetAim(bool on)
    {
        if (Weapon?._rangedWeaponController is not { } c)
            return;
        c.IsAiming = on;
        if (c is BowWeaponController)
            (c._isCharging, c._attackState) = (on, on ? RangedWeaponController.AttackState.Draw : RangedWeaponController.AttackState.Idle);
    }

    // The held weapon fires along its spawn point; a bow's draw and a throw's aim end with the shot.
    public static bool Fire()
    {
        if (Weapon is not { } w)
            return false;
        var kind = Items[_held].Kind;
        var direction = w.physicalSpawnPoint!.forward;
        if (kind == Kind.Thrown)
            w.Throw(direction);
        else
            w.Shoot(direction, 1f, 0);
        if (kind is Kind.Bow or Kind.Thrown)
            Release();
        return true;
    }

    // A creature: a sphere of 1 m radius centred at the point.
    public static GameObject Creature(Vector3 at)
    {
        var go = new GameObject("Creature");
        go.AddComponent<VailActor>();
        go.AddComponent<SphereCollider>().radius = 1f;
        go.transform.position = at;
        return go;
    }

    // A wall: a 4 m block centred at the point.
    public static GameObject Wall(Vector3 at)
    {
        var go = new GameObject("Wall");
        go.AddComponent<BoxCollider>().size = new Vector3(4, 4, 4);
        go.transform.position = at;
        return go;
    }

    public static void Hurt(float amount) => LocalPlayer.Vitals!.Health._currentValue -= amount;

    public static void Menu() => PauseMenu.IsActive = !PauseMenu.IsActive;

    public static void Backpack() => LocalPlayer.IsInInventory = !LocalPlayer.IsInInventory;

    // Frames at 60 per second.
    public static void Run(int frames)
    {
        for (var i = 0; i < frames; i++)
            Engine.RunFrame(1f / 60f);
    }
}
