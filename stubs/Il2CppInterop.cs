// Stand-in for Il2CppInterop: the base of every engine and game object, the type injector and the
// attribute that keeps a member out of Il2Cpp.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer = 0x10000;

        // One distinct pointer for each object's life.
        public IntPtr Pointer { get; }

        public Il2CppObjectBase() : this(NewPointer()) { }
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        internal static IntPtr NewPointer() => new(Interlocked.Add(ref _lastPointer, 16));

        // The object as T, or null when it is not one.
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        // Only its Name is read: the managed type stands in for the Il2Cpp one.
        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        internal static bool IsRegistered(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
