// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, Unity.Collections): rendering data - GPU buffers, their readback and NativeArray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    /// <summary>A handle on GPU bytes (here a private copy of them).</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32,
            Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512
        }

        internal byte[] data;

        internal GraphicsBuffer(Target target, int count, int stride, byte[] bytes)
        {
            this.target = target; this.count = count; this.stride = stride;
            data = (byte[])bytes.Clone();
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => data != null;
        public void Dispose() => data = null;
    }

    public static class SystemInfo
    {
        /// <summary>Always true.</summary>
        public static bool supportsAsyncGPUReadback { get; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public static class AsyncGPUReadback
    {
        /// <summary>Completes at once; the callback, if any, runs before this returns.</summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var r = new AsyncGPUReadbackRequest(src != null && src.IsValid() ? (byte[])src.data.Clone() : null);
            callback?.Invoke(r);
            return r;
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] bytes;
        internal AsyncGPUReadbackRequest(byte[] bytes) { this.bytes = bytes; }
        public bool hasError => bytes == null;
        /// <summary>
        /// Empty here because the request is complete on creation; in Unity, Update polls progress
        /// and WaitForCompletion blocks until the GPU data arrives.
        /// </summary>
        public void Update() { }
        public void WaitForCompletion() { }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (bytes == null || layer != 0) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray(), Allocator.None);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    /// <summary>A fixed-length array (here over a managed array); unusable after Dispose.</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] items;
        /// <summary>
        /// The allocator argument is ignored and the array is copied into a managed array, whereas
        /// Unity copies it into native memory from that allocator.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }

        private T[] A => items ?? throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
        public T[] ToArray() => (T[])A.Clone();
        public void Dispose() => items = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)A).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
