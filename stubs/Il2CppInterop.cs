// Stand-in for Il2CppInterop: the native pointer that every wrapped object carries, and the attribute that
// keeps a method out of the IL2CPP type system.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next = 0x1000;
        internal static IntPtr NewPointer() => new(Interlocked.Add(ref next, 16));
        public IntPtr Pointer { get; }
        public Il2CppObjectBase() => Pointer = NewPointer();
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
