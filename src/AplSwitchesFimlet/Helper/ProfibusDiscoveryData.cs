/*
 * Reads and writes the PROFIBUS discovery table. After a 4-byte header (version high, version low,
 * 16-bit fieldbus type) comes one big-endian 16-bit entry for each slave address, where 0 means no
 * device. Deserializing checks the type and major version, then keeps only nonzero entries in a
 * dictionary keyed by address. Serializing writes the full table again, putting 0 for every
 * address without an entry.
 */
namespace AplSwitchesFimlet.Helper
{
    using System.Collections.Generic;
    using System.IO;
    using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;

    internal class ProfibusDiscoveryData : ProfinetDataBase
    {
        /// <summary>
        /// Totals 1 + 1 + 2 + 254 = 258 bytes, assuming 127 table entries.
        /// </summary>
        public const int MinSize =
            1 +     // BlockVersionHigh
            1 +     // BlockVersionLow
            2 +     // FieldbusSpecificType
            127 * sizeof(ushort)    // DiscoveredDevices (sizeof(ushort) because invalid devices stand for 0x00)
        ;

        public const byte DefaultBlockVersionHigh = 1;
        public const byte DefaultBlockVersionLow = 0;
        public const ushort DefaultFieldbusSpecificType = (ushort) ProfinetTypes.FieldbusSpecificType.PROFIBUS;

        private byte _blockVersionHigh;
        private byte _blockVersionLow;

        private ushort _fieldbusSpecificType;

        /// <summary>
        /// Keys are slave addresses and values are the raw nonzero 16-bit entries. It is created
        /// empty by the default constructor and replaced on each deserialize.
        /// </summary>
        private Dictionary<byte, ushort> _discoveredDevices;

        public ProfibusDiscoveryData()
        {
            _blockVersionHigh = DefaultBlockVersionHigh;
            _blockVersionLow = DefaultBlockVersionLow;
            _fieldbusSpecificType = DefaultFieldbusSpecificType;
            _discoveredDevices = new Dictionary<byte, ushort>();
        }

        public ProfibusDiscoveryData(byte[] data) : base(data)
        { }


        public ProfibusDiscoveryData(EndianBinaryReader reader) : base(reader)
        { }

        public byte BlockVersionHigh
        {
            get => _blockVersionHigh;
            set => _blockVersionHigh = value;
        }

        public byte BlockVersionLow
        {
            get => _blockVersionLow;
            set => _blockVersionLow = value;
        }
        public ushort FieldbusSpecificType
        {
            get => _fieldbusSpecificType;
            set => _fieldbusSpecificType = value;
        }

        /// <summary>
        /// Contains the response data for a PROFIBUS discovery request, keyed by PROFIBUS slave address (0 to 126).
        /// Addresses without a device (value 0x0000) are not contained.
        /// </summary>
        public Dictionary<byte, ushort> DiscoveredDevices => _discoveredDevices;

        protected override void DeserializeInternal(EndianBinaryReader reader)
        {
            if (reader.BytesLeft < MinSize)
            {
                // Input shorter than 258 bytes throws. Bytes after the table are left unread.
                throw new InvalidDataException("Passed data is too short to be valid ProfibusDiscoveryData.");
            }

            _blockVersionHigh = reader.ReadByte();
            _blockVersionLow = reader.ReadByte();

            _fieldbusSpecificType = reader.ReadUInt16();
            // The fieldbus type is checked before the version. A non-PROFIBUS unit fails on its
            // type even when its version is also wrong.
            if (_fieldbusSpecificType != (ushort) ProfinetTypes.FieldbusSpecificType.PROFIBUS)
            {
                throw new InvalidDataException("Invalid FieldbusSpecificType for ProfibusDiscoveryData.");
            }

            if (_blockVersionHigh != DefaultBlockVersionHigh)
            {
                throw new InvalidDataException("Invalid BlockVersionHigh for ProfibusDiscoveryData.");
            }

            _discoveredDevices = new Dictionary<byte, ushort>();

            // Runs from address 0 through ProfibusProtocol.MaxSlaveAddress inclusive. For example,
            // a nonzero entry at position 5 is stored under key 5, while zero entries are skipped.
            for (byte i = 0; i <= ProfibusProtocol.MaxSlaveAddress; i++)
            {
                var device = reader.ReadUInt16();
                if (device != 0)
                {
                    _discoveredDevices.Add(i, device);
                }
            }
        }

        protected override void SerializeInternal(EndianBinaryWriter writer)
        {
            // Header fields are written as currently set, with no validation, because the public
            // setters allow any version or type.
            writer.Write(_blockVersionHigh);
            writer.Write(_blockVersionLow);

            writer.Write(_fieldbusSpecificType);

            // Always writes the full address range, so a table read and written back keeps its
            // size. Dictionary keys beyond MaxSlaveAddress are not written.
            for (byte i = 0; i <= ProfibusProtocol.MaxSlaveAddress; i++)
            {
                if (_discoveredDevices.TryGetValue(i, out ushort tDevice))
                {
                    writer.Write(tDevice);
                }
                else
                {
                    writer.Write((ushort)0);
                }
            }
        }
    }
}
