// Stand-in for UnityEngine.Rendering.AsyncGPUReadbackRequest (engine): a finished read-back holding its bytes.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] data;

        internal AsyncGPUReadbackRequest(byte[] data) { this.data = data; }

        /// <summary>
        /// Always true here, while the engine's request stays not done until the GPU copy finishes.
        /// </summary>
        public bool done => true;
        public bool hasError => data == null;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
            new NativeArray<T>(MemoryMarshal.Cast<byte, T>(data.AsSpan()).ToArray());
    }
}
