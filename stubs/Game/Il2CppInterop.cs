/*
 * Stand-in for Il2CppInterop, the layer through which a mod sees the game's IL2CPP objects. Here
 * every engine and game object is a plain managed object: Pointer is a stable id handed out per
 * object, TryCast is a type test, and Il2CppStructArray wraps a managed array.
 */
namespace Il2CppInterop.Runtime
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        /// <summary>Stands for the native object's address: unique and stable for the object's life.</summary>
        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Increment(ref _nextPointer);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : struct
    {
        internal readonly T[] Items;

        public Il2CppStructArray(long size) { Items = new T[size]; }
        public Il2CppStructArray(T[] items) { Items = items; }

        public int Length => Items.Length;

        public T this[int i]
        {
            get => Items[i];
            set => Items[i] = value;
        }

        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}
