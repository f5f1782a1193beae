/*
 * Writes 16, 32 and 64 bit integers in a byte order chosen at construction. For LittleEndian it
 * defers to BinaryWriter, which writes little-endian. For any other value it takes the host's
 * bytes from BitConverter, reverses them on a little-endian host and writes the array, which gives
 * big-endian output on either kind of host. Other Write overloads, including byte and float, pass
 * through BinaryWriter unchanged.
 */
using System;
using System.IO;

namespace AplSwitchesFimlet.Helper
{
    internal class EndianBinaryWriter : BinaryWriter
    {
        private readonly Endianness _endian;

        public EndianBinaryWriter(Stream stream, Endianness destinationEndianess) : base(stream)
        {
            _endian = destinationEndianess;
        }

        public Endianness Endian
        {
            get
            {
                return _endian;
            }
        }

        public override void Write(short s)
        {
            // Any Endianness value other than LittleEndian takes the big-endian path below,
            // whereas the reader reverses bytes only for BigEndian.
            if (_endian == Endianness.LittleEndian)
            {
                base.Write(s);
                return;
            }

            // Example on a little-endian host: 0x1234 gives bytes 34 12, which are reversed to 12
            // 34, so the stream receives the most significant byte first.
            var bytes = BitConverter.GetBytes(s);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            // Goes to the byte array overload, which writes the bytes as they are, with no length
            // prefix.
            base.Write(bytes);
        }

        public override void Write(int i)
        {
            if (_endian == Endianness.LittleEndian)
            {
                base.Write(i);
                return;
            }

            var bytes = BitConverter.GetBytes(i);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            base.Write(bytes);
        }

        public override void Write(long l)
        {
            if (_endian == Endianness.LittleEndian)
            {
                base.Write(l);
                return;
            }

            var bytes = BitConverter.GetBytes(l);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            base.Write(bytes);
        }

        public override void Write(ushort s)
        {
            if (_endian == Endianness.LittleEndian)
            {
                base.Write(s);
                return;
            }

            var bytes = BitConverter.GetBytes(s);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            base.Write(bytes);
        }

        public override void Write(uint i)
        {
            if (_endian == Endianness.LittleEndian)
            {
                base.Write(i);
                return;
            }

            var bytes = BitConverter.GetBytes(i);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            base.Write(bytes);
        }

        public override void Write(ulong l)
        {
            if (_endian == Endianness.LittleEndian)
            {
                base.Write(l);
                return;
            }

            var bytes = BitConverter.GetBytes(l);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            base.Write(bytes);
        }
    }
}
