/*
 * Reads integers from a byte array or stream in a byte order fixed at construction, whatever the
 * host's byte order is. Each 16, 32 and 64 bit read takes the raw bytes and reverses them when the
 * source is big-endian. It then assembles the value least significant byte first. Other reads,
 * such as ReadByte and ReadSingle, come from BinaryReader unchanged.
 */
using System;
using System.IO;

namespace AplSwitchesFimlet.Helper
{
    internal class EndianBinaryReader : BinaryReader
    {
        private readonly Endianness _endian;

        public EndianBinaryReader(byte[] data, Endianness sourceEndianess) : this(new MemoryStream(data), sourceEndianess)
        {
        }

        public EndianBinaryReader(Stream stream, Endianness sourceEndianess) : base(stream)
        {
            _endian = sourceEndianess;
        }

        /// <summary>
        /// Needs a seekable stream, because Length and Position throw NotSupportedException on
        /// streams that cannot seek. The byte array constructor always supplies a MemoryStream.
        /// </summary>
        public int BytesLeft
        {
            get
            {
                return (int)(BaseStream.Length - BaseStream.Position);
            }
        }

        public Endianness Endian
        {
            get
            {
                return _endian;
            }
        }



        public override ushort ReadUInt16()
        {
            // If fewer bytes remain than requested, ReadBytes returns a shorter array and the
            // indexing below throws IndexOutOfRangeException rather than EndOfStreamException.
            // Example: big-endian bytes 12 34 are reversed to 34 12 and give 0x34 | 0x12 << 8 =
            // 0x1234.
            var bytes = ReadBytes(2);
            if (_endian == Endianness.BigEndian)
                Array.Reverse(bytes);

            return (ushort)(bytes[0] | bytes[1] << 8);
        }

        public override uint ReadUInt32()
        {
            var bytes = ReadBytes(4);
            if (_endian == Endianness.BigEndian)
                Array.Reverse(bytes);

            return (uint)bytes[0] | (uint)(bytes[1] << 8) | (uint)bytes[2] << 16 | (uint)bytes[3] << 24;
        }

        public override ulong ReadUInt64()
        {
            var bytes = ReadBytes(8);
            if (_endian == Endianness.BigEndian)
                Array.Reverse(bytes);

            return (ulong)bytes[0] | (ulong)bytes[1] << 8 | (ulong)bytes[2] << 16 | (ulong)bytes[3] << 24 | (ulong)bytes[4] << 32 | (ulong)bytes[5] << 40 | (ulong)bytes[6] << 48 | (ulong)bytes[7] << 56;
        }

        public override short ReadInt16()
        {
            var bytes = ReadBytes(2);
            if (_endian == Endianness.BigEndian)
                Array.Reverse(bytes);

            // The cast keeps the sign bit: big-endian FF FE becomes 0xFFFE, which reads as -2.
            return (short)(bytes[0] | bytes[1] << 8);
        }

        public override int ReadInt32()
        {
            var bytes = ReadBytes(4);
            if (_endian == Endianness.BigEndian)
                Array.Reverse(bytes);

            return bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24;
        }

        public override long ReadInt64()
        {
            var bytes = ReadBytes(8);
            if (_endian == Endianness.BigEndian)
                Array.Reverse(bytes);

            return (long)((ulong)bytes[0] | (ulong)bytes[1] << 8 | (ulong)bytes[2] << 16 | (ulong)bytes[3] << 24 | (ulong)bytes[4] << 32 | (ulong)bytes[5] << 40 | (ulong)bytes[6] << 48 | (ulong)bytes[7] << 56);
        }
    }
}
