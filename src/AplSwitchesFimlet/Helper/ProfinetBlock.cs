/*
 * Base class for PROFINET blocks. The header is a 16-bit block type, a 16-bit block length and two
 * version bytes, followed by block data. The length counts the version bytes plus the data but not
 * the type or length fields. For example, 10 data bytes give a length of 12 and 16 bytes in total.
 * Subclasses build blocks from a type and version or parse them from bytes or a reader.
 */
namespace AplSwitchesFimlet.Helper
{
    using System.IO;

    internal abstract class ProfinetBlock : ProfinetDataBase
    {
        public const int MinSize = 2 + 2 + 1 + 1;               // 2 bytes blocklen + 2 bytes block type + 2 bytes block version
        /// <summary>
        /// Caps the data so that data length + 2 still fits the 16-bit length field: 65533 + 2 =
        /// 65535.
        /// </summary>
        public const int MaxPayloadSize = ushort.MaxValue - 2;  // 65533 bytes maximum size of payload as length field is maximum size of ushort

        protected ushort _blockType;

        protected byte _blockVersionHigh;
        protected byte _blockVersionLow;

        protected byte[] _blockData;

        protected ProfinetBlock()
        {
            _blockData = new byte[0];
        }

        protected ProfinetBlock(ushort blockType, byte blockVersionHigh = 1, byte blockVersionLow = 0) : this()
        {
            _blockType = blockType;
            _blockVersionHigh = blockVersionHigh;
            _blockVersionLow = blockVersionLow;
        }

        /// <summary>
        /// Calls Deserialize directly after the parameterless base constructor, which has the same
        /// effect as passing the data to the base.
        /// </summary>
        protected ProfinetBlock(byte[] data)
        {
            Deserialize(data);
        }

        protected ProfinetBlock(EndianBinaryReader reader)
        {
            Deserialize(reader);
        }

        public ushort BlockType => _blockType;

        public byte BlockVersionHigh => _blockVersionHigh;

        public byte BlockVersionLow => _blockVersionLow;
        
        public byte[] BlockData => _blockData;

        protected override void DeserializeInternal(EndianBinaryReader reader)
        {
            if (reader.BytesLeft < MinSize)
            {
                throw new InvalidDataException("Passed data is too short to be a valid ProfinetBlock.");
            }

            _blockType = reader.ReadUInt16();
            ushort blockLength = reader.ReadUInt16();
            _blockVersionHigh = reader.ReadByte();
            _blockVersionLow = reader.ReadByte();

            // The length field is checked against the real size. For example, 6 data bytes left
            // after the version require a declared length of exactly 8, and anything else throws.
            if (blockLength != reader.BytesLeft + 2)
            {
                throw new InvalidDataException(string.Format("Declared block length ({0}) does not match real data size ({1}).", blockLength, reader.BytesLeft + 2));
            }

            if (reader.BytesLeft > 0)
            {
                _blockData = reader.ReadBytes(reader.BytesLeft);
            }
            else
            {
                _blockData = new byte[0];
            }
        }

        protected override void SerializeInternal(EndianBinaryWriter writer)
        {
            // Checked before anything is written, so an oversized block leaves the writer
            // untouched.
            if (_blockData.Length > MaxPayloadSize)
            {
                throw new InvalidDataException(string.Format("Payload size exceeds maximum allowed size of {0}", MaxPayloadSize));
            }

            writer.Write(_blockType);
            // The cast cannot overflow because of the size check above.
            ushort blockLength = (ushort)(_blockData.Length + 2); // + 2 because of block version
            writer.Write(blockLength);

            writer.Write(_blockVersionHigh);
            writer.Write(_blockVersionLow);

            /// Everything before this is the header common to all blocks. Everything after is the specific payload of this PROFINET block.
            if (_blockData != null && _blockData.Length > 0)
            {
                writer.Write(_blockData);
            }
        }
    }
}
