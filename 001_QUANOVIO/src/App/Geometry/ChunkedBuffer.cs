using System;
using System.Collections.Generic;

namespace App.Geometry
{
    /// <summary>A growable byte buffer kept in fixed-size chunks, so a large mesh needs no single huge array.</summary>
    public sealed class ChunkedBuffer
    {
        private const int ChunkSize = 1 << 20;
        private readonly List<byte[]> chunks = new List<byte[]>();

        public long Length { get; private set; }

        /// <summary>The chunks in order, the last one cut to the used length.</summary>
        public IEnumerable<byte[]> Chunks
        {
            get
            {
                for (int i = 0; i < chunks.Count; i++)
                {
                    long used = Math.Min(ChunkSize, Length - (long)i * ChunkSize);
                    yield return used == ChunkSize ? chunks[i] : chunks[i].AsSpan(0, (int)used).ToArray();
                }
            }
        }

        public void Write(ReadOnlySpan<byte> data)
        {
            foreach (byte b in data)
            {
                if (Length == (long)chunks.Count * ChunkSize) chunks.Add(new byte[ChunkSize]);
                chunks[(int)(Length / ChunkSize)][Length % ChunkSize] = b;
                Length++;
            }
        }

        public void WriteSingle(float value) => Write(BitConverter.GetBytes(value));
        public void WriteUInt32(uint value) => Write(BitConverter.GetBytes(value));

        public float ReadSingle(long offset)
        {
            Span<byte> b = stackalloc byte[4];
            for (int i = 0; i < 4; i++) b[i] = chunks[(int)((offset + i) / ChunkSize)][(offset + i) % ChunkSize];
            return BitConverter.ToSingle(b);
        }

        public uint ReadUInt32(long offset)
        {
            Span<byte> b = stackalloc byte[4];
            for (int i = 0; i < 4; i++) b[i] = chunks[(int)((offset + i) / ChunkSize)][(offset + i) % ChunkSize];
            return BitConverter.ToUInt32(b);
        }
    }

    /// <summary>A growable uint array kept in fixed-size chunks (<see cref="Chunks"/>), holding <see cref="Count"/> values.</summary>
    public sealed class ChunkedUIntArray
    {
        private const int ChunkSize = 1 << 18;

        public readonly List<uint[]> Chunks = new List<uint[]>();
        public long Count;

        public uint this[long index] => Chunks[(int)(index / ChunkSize)][index % ChunkSize];

        public void Add(uint value)
        {
            if (Count == (long)Chunks.Count * ChunkSize) Chunks.Add(new uint[ChunkSize]);
            Chunks[(int)(Count / ChunkSize)][Count % ChunkSize] = value;
            Count++;
        }

        /// <summary>Cut the last chunk to the values it holds, so the chunks hold exactly <see cref="Count"/> values.</summary>
        public void Trim()
        {
            int used = (int)(Count - (long)(Chunks.Count - 1) * ChunkSize);
            if (Chunks.Count > 0 && used < ChunkSize) Chunks[Chunks.Count - 1] = Chunks[Chunks.Count - 1].AsSpan(0, used).ToArray();
        }
    }
}
