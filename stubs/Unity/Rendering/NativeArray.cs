// Stand-in for Unity.Collections.NativeArray<T> (engine): a view over a managed array (no copy), with the engine's Copy calls.
using System;

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;

        // Wraps the array itself, so writes through the view reach its owner (e.g. a texture's pixel data).
        internal NativeArray(T[] items) { this.items = items; }

        public int Length => items?.Length ?? 0;

        public static void Copy(NativeArray<T> src, T[] dst, int length) => Array.Copy(src.items, dst, length);
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) =>
            Array.Copy(src.items, srcIndex, dst.items, dstIndex, length);
    }
}
