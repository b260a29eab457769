// Stand-in for Netcode's byte buffers: FastBufferWriter/FastBufferReader really serialise values
// (little-endian primitives, Vector3/Quaternion as floats, strings as uint length + chars) into a byte array.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// This stub has only None and Temp. Unity's Allocator also has Invalid, TempJob and
    /// Persistent, among others.
    /// </summary>
    public enum Allocator { None = 1, Temp = 2 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { UnreliableSequenced, ReliableSequenced, ReliableFragmentedSequenced }

    internal sealed class ByteBuffer
    {
        internal byte[] Data; internal int Pos, Len, Max; internal bool Disposed;
        internal void Live(string who) { if (Disposed) throw new ObjectDisposedException(who); }
    }

    public struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives { }
        private readonly ByteBuffer _b;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        { _b = new ByteBuffer { Data = new byte[Math.Max(size, 0)], Max = Math.Max(maxSize, size) }; }
        public int Length => Math.Max(_b.Pos, _b.Len);
        public bool TryBeginWrite(int bytes)
        {
            _b.Live(nameof(FastBufferWriter));
            int need = _b.Pos + bytes;
            if (need > _b.Max) return false;
            if (need > _b.Data.Length) Array.Resize(ref _b.Data, Math.Min(_b.Max, Math.Max(need, _b.Data.Length * 2)));
            return true;
        }
        private Span<byte> Take(int n)
        {
            if (!TryBeginWrite(n)) throw new OverflowException("Writing past the end of the buffer");
            var s = _b.Data.AsSpan(_b.Pos, n);
            _b.Pos += n; if (_b.Pos > _b.Len) _b.Len = _b.Pos;
            return s;
        }
        private void Put<T>(T v) where T : unmanaged
        {
            var s = Take(Unsafe.SizeOf<T>());
            MemoryMarshal.Write(s, in v);
            if (!BitConverter.IsLittleEndian) s.Reverse();
        }
        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => Put(value);
        public void WriteValueSafe(in Vector3 value) { Put(value.x); Put(value.y); Put(value.z); }
        public void WriteValueSafe(in Quaternion value) { Put(value.x); Put(value.y); Put(value.z); Put(value.w); }
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Put((uint)s.Length);
            foreach (char c in s) { if (oneByteChars) Put((byte)c); else Put(c); }
        }
        public void WriteByte(byte value) => Put(value);
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int n = size < 0 ? value.Length - offset : size;
            value.AsSpan(offset, n).CopyTo(Take(n));
        }
        public byte[] ToArray() { _b.Live(nameof(FastBufferWriter)); return _b.Data.AsSpan(0, Length).ToArray(); }
        public void Dispose() { if (_b != null) _b.Disposed = true; }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly ByteBuffer _b;
        /// <summary>
        /// The allocator argument is ignored here, and the bytes are always copied into a new
        /// managed array. Netcode copies them into native memory taken from copyAllocator.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int n = length < 0 ? buffer.Length - offset : length;
            _b = new ByteBuffer { Data = buffer.AsSpan(offset, n).ToArray(), Len = n, Max = n };
        }
        public int Length => _b.Len;
        public int Position => _b.Pos;
        public bool TryBeginRead(int bytes) { _b.Live(nameof(FastBufferReader)); return _b.Pos + bytes <= _b.Len; }
        private ReadOnlySpan<byte> Take(int n)
        {
            if (!TryBeginRead(n)) throw new OverflowException("Reading past the end of the buffer");
            var s = _b.Data.AsSpan(_b.Pos, n);
            _b.Pos += n;
            return s;
        }
        private T Get<T>() where T : unmanaged
        {
            var s = Take(Unsafe.SizeOf<T>());
            if (BitConverter.IsLittleEndian) return MemoryMarshal.Read<T>(s);
            var c = s.ToArray(); Array.Reverse(c); return MemoryMarshal.Read<T>(c);
        }
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => value = Get<T>();
        public void ReadValueSafe(out Vector3 value) { value = new Vector3(Get<float>(), Get<float>(), Get<float>()); }
        public void ReadValueSafe(out Quaternion value) { value = new Quaternion(Get<float>(), Get<float>(), Get<float>(), Get<float>()); }
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            uint n = Get<uint>();
            if ((long)n * (oneByteChars ? 1 : 2) > _b.Len - _b.Pos) throw new OverflowException("Reading past the end of the buffer");
            var chars = new char[n];
            for (int i = 0; i < n; i++) chars[i] = oneByteChars ? (char)Get<byte>() : Get<char>();
            s = new string(chars);
        }
        public byte[] ToArray() { _b.Live(nameof(FastBufferReader)); return _b.Data.AsSpan(0, _b.Len).ToArray(); }
        public void Dispose() { if (_b != null) _b.Disposed = true; }
    }
}
