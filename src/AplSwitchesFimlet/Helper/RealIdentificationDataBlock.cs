using System;
using System.Collections.Generic;
using System.IO;

namespace AplSwitchesFimlet.Helper
{
    /// <summary>
    /// PROFINET RealIdentificationDataBlock (big-endian representation),
    /// BlockType  = 0x0013,
    /// BlockVersionHigh = 01,
    /// BlockVersionLow = 01,
    /// NumberOfRealIdentificationDataAPIs: 0x0001..0xFFFF,
    /// For each RealIdentificationDataAPI:
    /// - DibAPI: 0x00000000..0xFFFFFFFF,
    /// - NumberOfRealIdentificationDataSlots: 0x0001..0xFFFF,
    /// - For each RealIdentificationDataSlot:
    /// - - SlotNr = 0x0000..0xFFFF,
    /// - - ModuleIdentNumber = 0x00000000..0xFFFFFFFF,
    /// - - NumberOfRealIdentificationDataSubslots: 0x0001..0xFFFF,
    /// - - For each RealIdentificationDataSubslot:
    /// - - - SubslotNr = 0x0000..0xFFFF,
    /// - - - SubmoduleIdentNumber = 0x00000000..0xFFFFFFFF,
    /// 
    /// IdentPerAPI =
    ///   For each Api:
    ///   ApiNumber: 4 bytes,
    ///   SlotsCount: 2 bytes,
    ///   For each Slot:
    ///   SlotNumber: 2 bytes,
    ///   ModuleIdentificationNumber: 4 bytes,
    ///   SubslotsCount: 2 bytes,
    ///   For each Subslot:
    ///   SubslotNumber: 2 bytes,
    ///   SubmoduleIdentificationNumber: 4 bytes
    /// </summary>
    /// <seealso cref="AplSwitchesFimlet.Helper.ProfinetBlock" />
    internal class RealIdentificationDataBlock : ProfinetBlock
    {
        /// <summary>
        /// Value for BlockType to identify this block type.
        /// </summary>
        public const UInt16 RealIdentificationDataBlockType = 0x0013;

        /// <summary>
        /// Min number of bytes of serialized class instance data.
        /// </summary>
        public const int MinPayloadSize = sizeof(ushort);

        /// <summary>
        /// Min serialized size of an instance of this type in
        /// number of bytes.
        /// </summary>
        public new const int MinSize = 8;

        /// <summary>
        /// List of Api subobjects.
        /// </summary>
        private List<Api> _apis;

        /// <summary>
        /// Initializes a new instance of the <see cref="RealIdentificationDataBlock"/> class.
        /// </summary>
        public RealIdentificationDataBlock()
            : base()
        {
            // Starts with no APIs; SerializePayload then writes a count of zero, which
            // DeserializePayload reads back as an empty list.
            _apis = new List<Api>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RealIdentificationDataBlock"/> class 
        /// from a byte array by calling the <see cref="ProfinetDataBase.Deserialize(byte[])"/> method.
        /// </summary>
        /// <param name="data">The data which shall be deserialized.</param>
        public RealIdentificationDataBlock(byte[] data)
            : base(data)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RealIdentificationDataBlock"/> class 
        /// from an instance of the <see cref="EndianBinaryReader"/> class by passing it to the 
        /// <see cref="DeserializeInternal(EndianBinaryReader)"/> method.
        /// </summary>
        /// <param name="reader">The reader to use as source.</param>
        public RealIdentificationDataBlock(EndianBinaryReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Gets the list of contained <see cref="Api"/> instances.
        /// </summary>
        internal List<Api> Apis { get { return _apis; } }

        /// <summary>
        /// Deserializes the current instance of the class
        /// from the passed <see cref="EndianBinaryReader" />
        /// representation of the instance.
        /// </summary>
        /// <param name="reader">An instance of <see cref="EndianBinaryReader" />
        /// containing the serialized data of the class instance which
        /// shall be deserialized.</param>
        /// <exception cref="System.IO.InvalidDataException">
        /// Passed data is too short to be a valid RealIdentificationDataBlock.
        /// </exception>
        protected override void DeserializeInternal(EndianBinaryReader reader)
        {
            // The base reads the block header and fills _blockType, the two version bytes and
            // _blockData, which the checks below inspect.
            base.DeserializeInternal(reader);

            // Only BlockType 0x0013 with version 1.1 is accepted; any other header throws before
            // the payload is parsed.
            if (_blockType != RealIdentificationDataBlockType)
                throw new InvalidDataException("Invalid BlockType for RealIdentificationDataBlock.");
            if (_blockVersionHigh != 0x01)
                throw new InvalidDataException("Invalid BlockVersionHigh for RealIdentificationDataBlock.");
            if (_blockVersionLow != 0x01)
                throw new InvalidDataException("Invalid BlockVersionLow for RealIdentificationDataBlock.");

            // The payload is parsed from a separate big-endian reader over _blockData, so bytes of
            // the outer reader past this block are never consumed here.
            EndianBinaryReader dataReader = new EndianBinaryReader(_blockData, Endianness.BigEndian);
            DeserializePayload(dataReader);
            dataReader.Close();
        }

        /// <summary>
        /// Deserializes the payload's data (not including padding) of this object from 
        /// the passed <see cref="EndianBinaryReader" /> representation of the instance.
        /// </summary>
        /// <param name="reader">An instance of <see cref="EndianBinaryReader" />
        /// containing the serialized payload data of the class instance which
        /// shall be deserialized. It is expected that the Endianness of the reader
        /// has been adjusted to match format of the payload. Remaining data after
        /// reading the payload data won't be read.</param>
        /// <exception cref="System.ArgumentException"></exception>
        /// <exception cref="System.IO.InvalidDataException"></exception>
        public virtual void DeserializePayload(EndianBinaryReader reader)
        {
            // Check precondition
            if (reader.Endian != Endianness.BigEndian)
                throw new ArgumentException("reader must be adjusted to big endian!", "reader");

            // Only the two-byte API count is checked here; each nested Api, Slot and Subslot
            // checks its own minimum size as it is read.
            if (reader.BytesLeft < MinPayloadSize)
                throw new InvalidDataException("Passed data is too short to be a valid RealIdentificationDataBlock.");

            // bytes 08-09: NumberOfRealIdentificationDataAPIs: 0x0001..0xFFFF (unsigned integer))
            UInt16 numberOfApis = reader.ReadUInt16();
            // The count gives the list capacity up front. A count of zero is not rejected and
            // yields an empty list.
            _apis = new List<Api>(numberOfApis);

            // NumberOfRealIdentificationDataAPIs can't be zero. 
            while (numberOfApis > 0)
            {
                // bytes 10.....:   IdentPerAPI
                Api api = new Api(reader);
                // Each Api reads its own slots and subslots from the same reader, so the APIs must
                // be read strictly in wire order.
                _apis.Add(api);

                // The loop runs exactly numberOfApis times; the count is unsigned and stops at
                // zero, so it cannot wrap.
                numberOfApis--;
            }
        }

        /// <summary>
        /// Serializes the current instance of the class 
        /// to an <see cref="EndianBinaryWriter" />.
        /// </summary>
        /// <param name="writer">An <see cref="EndianBinaryWriter" /> passed to the
        /// serialization method as a target.</param>
        protected override void SerializeInternal(EndianBinaryWriter writer)
        {
            // The payload is built in its own stream first so its full length is known before the
            // base writes the header.
            MemoryStream dataMS = new MemoryStream();
            EndianBinaryWriter dataWriter = new EndianBinaryWriter(dataMS, Endianness.BigEndian);

            // The header fields are forced to the only values DeserializeInternal accepts, so a
            // serialized block always reads back.
            _blockType = RealIdentificationDataBlockType;
            _blockVersionHigh = 0x01;
            _blockVersionLow = 0x01;

            // Must run before _blockData is taken from the stream, or the header would describe an
            // empty payload.
            SerializePayload(dataWriter);

            _blockData = dataMS.ToArray();
            dataWriter.Close();

            base.SerializeInternal(writer);
        }

        /// <summary>
        /// Serializes the payload's data of this object to 
        /// an <see cref="EndianBinaryWriter" />. Generally BlockType, Blocklength and
        /// a possible padding byte are handled by the layers above. Only
        /// use this method when you know what you're doing. Usually you'll
        /// want to use the <see cref="SerializeInternal(EndianBinaryWriter)"/>
        /// method instead.
        /// </summary>
        /// <param name="writer">An <see cref="EndianBinaryWriter" /> passed to the
        /// serialization method as a target. Endianness of 
        /// writer should be adjusted to BigEndian.</param>
        /// <exception cref="System.ArgumentException">
        /// </exception>
        public virtual void SerializePayload(EndianBinaryWriter writer)
        {
            // Check precondition
            if (writer.Endian != Endianness.BigEndian)
                throw new ArgumentException("writer must be adjusted to big endian!", "writer");

            // The count is cast to ushort, so more than 65535 APIs would wrap, for example 65536
            // is written as 0.
            writer.Write((ushort)_apis.Count);

            foreach (Api anApi in _apis)
            {
                // APIs are written in list order, which is the order they are read back.
                anApi.Serialize(writer);
            }
        }

        /// <summary>
        /// Contains data about the api, each of which is comprised of multiple slots.
        /// </summary>
        /// <seealso cref="AplSwitchesFimlet.Helper.ProfinetDataBase" />
        public class Api : ProfinetDataBase
        {
            /// <summary>
            /// Min serialized size of an instance of this class
            /// in number of bytes.
            /// </summary>
            public const int MinSize = sizeof(uint) + sizeof(ushort);

            /// <summary>
            /// The api number.
            /// </summary>
            private UInt32 _apiNumber;

            /// <summary>
            /// List of <see cref="Slot"/> subobjects.
            /// </summary>
            private List<Slot> _slots;

            /// <summary>
            /// Gets or sets the api number
            /// </summary>
            public UInt32 ApiNumber { get { return _apiNumber; } set { _apiNumber = value; } }

            /// <summary>
            /// Returns the live list; callers add or remove slots directly on it.
            /// </summary>
            public List<Slot> Slots { get { return _slots; } }

            /// <summary>
            /// Initializes a new instance of the <see cref="Api"/> class.
            /// </summary>
            /// <param name="apiNumber">The api number.</param>
            public Api(UInt32 apiNumber)
            {
                // Slots start empty; an Api with no slots serializes a slot count of zero.
                _apiNumber = apiNumber;
                _slots = new List<Slot>();
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Api"/> class 
            /// from an <see cref="EndianBinaryReader"/>.
            /// </summary>
            /// <param name="reader">The reader to use as source.</param>
            public Api(EndianBinaryReader reader)
                : base(reader)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Api"/> class 
            /// from a byte array by calling the <see cref="ProfinetDataBase.Deserialize(byte[])"/> method.
            /// </summary>
            /// <param name="data">The data.</param>
            public Api(byte[] data)
                : base(data)
            {
            }

            #region Serialization

            /// <summary>
            /// Deserializes the current instance of the class
            /// from the passed <see cref="EndianBinaryReader" />
            /// representation of the instance.
            /// </summary>
            /// <param name="reader">An instance of <see cref="EndianBinaryReader" />
            /// containing the serialized data of the class instance which
            /// shall be deserialized.</param>
            /// <exception cref="System.IO.InvalidDataException"></exception>
            protected override void DeserializeInternal(EndianBinaryReader reader)
            {
                // MinSize is 6 bytes: a 4-byte API number plus a 2-byte slot count.
                if (reader.BytesLeft < MinSize)
                    throw new InvalidDataException(string.Format("Remaining data size ({0} is smaller than required minimum size ({1}) for RealIdentificationDataBlock.Api class.",
                        reader.BytesLeft, MinSize));

                // DibAPI: 0x00000000..0xFFFFFFFF (unsigned integer))
                _apiNumber = reader.ReadUInt32();

                // NumberOfRealIdentificationDataSlots: 0x0001..0xFFFF (unsigned integer))
                UInt16 numberOfSlots = reader.ReadUInt16();
                // A slot count of zero is read without error and leaves the list empty.
                _slots = new List<Slot>(numberOfSlots);

                // NumberOfRealIdentificationDataSlots can't be zero. 
                while (numberOfSlots > 0)
                {
                    // Each Slot consumes its header and all its subslots before the next slot is
                    // read.
                    Slot slot = new Slot(reader);
                    _slots.Add(slot);

                    // The loop runs exactly numberOfSlots times.
                    numberOfSlots--;
                }
            }

            /// <summary>
            /// Serializes the current instance of the class 
            /// to an <see cref="EndianBinaryWriter" />.
            /// </summary>
            /// <param name="writer">An <see cref="EndianBinaryWriter" /> passed to the
            /// serialization method as a target.</param>
            protected override void SerializeInternal(EndianBinaryWriter writer)
            {
                // Field order must match DeserializeInternal: API number, slot count, then the
                // slots.
                writer.Write(_apiNumber);

                // More than 65535 slots would wrap when cast to ushort.
                writer.Write((ushort)_slots.Count);

                foreach (Slot aSlot in _slots)
                {
                    // Slots are written in list order.
                    aSlot.Serialize(writer);
                }
            }
            #endregion
        }

        /// <summary>
        /// Class containing the information about a specific slot.
        /// </summary>
        /// <seealso cref="AplSwitchesFimlet.Helper.ProfinetDataBase" />
        public class Slot : ProfinetDataBase
        {
            /// <summary>
            /// Min serialized size of an instance of this class
            /// in number of bytes.
            /// </summary>
            public const int MinSize = sizeof(ushort) + sizeof(uint) + sizeof(ushort);

            /// <summary>
            /// The slot number.
            /// </summary>
            private UInt16 _slotNumber;
            /// <summary>
            /// The module identifier number.
            /// </summary>
            private UInt32 _moduleIdentNumber;

            /// <summary>
            /// List of <see cref="Subslot"/> subobjects.
            /// </summary>
            private List<Subslot> _subslots;

            /// <summary>
            /// Gets or sets the slot number.
            /// </summary>
            public UInt16 SlotNumber { get { return _slotNumber; } set { _slotNumber = value; } }
            /// <summary>
            /// Gets or sets the module ident number.
            /// </summary>
            public UInt32 ModuleIdentNumber { get { return _moduleIdentNumber; } set { _moduleIdentNumber = value; } }

            /// <summary>
            /// Gets the list of contained <see cref="Subslot"/> instances.
            /// </summary>
            public List<Subslot> Subslots { get { return _subslots; } }

            /// <summary>
            /// Initializes a new instance of the <see cref="Slot"/> class with the defined properties.
            /// </summary>
            /// <param name="slotNumber">The slot number.</param>
            /// <param name="moduleIdentNumber">The module ident number.</param>
            public Slot(
                UInt16 slotNumber,
                UInt32 moduleIdentNumber)
            {
                // Subslots start empty and are filled through the Subslots list.
                _slotNumber = slotNumber;
                _moduleIdentNumber = moduleIdentNumber;
                _subslots = new List<Subslot>();
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Slot"/> class 
            /// from an <see cref="EndianBinaryReader"/>.
            /// </summary>
            /// <param name="reader">The reader to use as source.</param>
            public Slot(EndianBinaryReader reader)
                : base(reader)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Slot"/> class 
            /// from a byte array by calling the <see cref="ProfinetDataBase.Deserialize(byte[])"/> method.
            /// </summary>
            /// <param name="data">The data.</param>
            public Slot(byte[] data)
                : base(data)
            {
            }

            #region Serialization

            /// <summary>
            /// Deserializes the current instance of the class
            /// from the passed <see cref="EndianBinaryReader" />
            /// representation of the instance.
            /// </summary>
            /// <param name="reader">An instance of <see cref="EndianBinaryReader" />
            /// containing the serialized data of the class instance which
            /// shall be deserialized.</param>
            /// <exception cref="System.IO.InvalidDataException"></exception>
            protected override void DeserializeInternal(EndianBinaryReader reader)
            {
                // MinSize is 8 bytes: a 2-byte slot number, a 4-byte ident number and a 2-byte
                // subslot count.
                if (reader.BytesLeft < MinSize)
                    throw new InvalidDataException(string.Format("Remaining data size ({0} is smaller than required minimum size ({1}) for RealIdentificationDataBlock.Slot class.",
                        reader.BytesLeft, MinSize));

                // SlotNr: 0x0000..0xFFFF (unsigned integer)
                _slotNumber = reader.ReadUInt16();

                // ModuleIdentNumber: 0x00000000..0xFFFFFFFF (unsigned integer)
                _moduleIdentNumber = reader.ReadUInt32();

                // NumberOfRealIdentificationDataSubslots: 0x0001..0xFFFF (unsigned integer)
                UInt16 numberOfSubslots = reader.ReadUInt16();
                // A subslot count of zero is accepted and leaves the list empty.
                _subslots = new List<Subslot>(numberOfSubslots);

                // NumberOfRealIdentificationDataSubslots can't be zero. 
                while (numberOfSubslots > 0)
                {
                    // Each subslot takes exactly 6 bytes from the reader.
                    Subslot subslot = new Subslot(reader);
                    _subslots.Add(subslot);

                    // The loop runs exactly numberOfSubslots times.
                    numberOfSubslots--;
                }
            }

            /// <summary>
            /// Serializes the current instance of the class 
            /// to an <see cref="EndianBinaryWriter" />.
            /// </summary>
            /// <param name="writer">An <see cref="EndianBinaryWriter" /> passed to the
            /// serialization method as a target.</param>
            protected override void SerializeInternal(EndianBinaryWriter writer)
            {
                // Field order must match DeserializeInternal: slot number, module ident, subslot
                // count, then the subslots.
                writer.Write(_slotNumber);

                writer.Write(_moduleIdentNumber);

                // More than 65535 subslots would wrap when cast to ushort.
                writer.Write((ushort)_subslots.Count);

                foreach (Subslot aSubslot in _subslots)
                {
                    // Subslots are written in list order.
                    aSubslot.Serialize(writer);
                }
            }
            #endregion
        }

        /// <summary>
        /// Class for containing information about a specific subslot.
        /// </summary>
        /// <seealso cref="AplSwitchesFimlet.Helper.ProfinetDataBase" />
        public class Subslot : ProfinetDataBase
        {
            /// <summary>
            /// Min serialized size of an instance of this class
            /// in number of bytes.
            /// </summary>
            public const int MinSize = sizeof(ushort) + sizeof(uint);

            /// <summary>
            /// The subslot number.
            /// </summary>
            private UInt16 _subslotNumber;

            /// <summary>
            /// The submodule ident number.
            /// </summary>
            private UInt32 _submoduleIdentNumber;

            /// <summary>
            /// Gets or sets the subslot number.
            /// </summary>
            public UInt16 SubslotNumber { get { return _subslotNumber; } set { _subslotNumber = value; } }

            /// <summary>
            /// Gets or sets the submodule ident number.
            /// </summary>
            public UInt32 SubmoduleIdentNumber { get { return _submoduleIdentNumber; } set { _submoduleIdentNumber = value; } }

            /// <summary>
            /// Initializes a new instance of the <see cref="Subslot"/> class with the defined properties.
            /// </summary>
            /// <param name="subslotNumber">The subslot number.</param>
            /// <param name="submoduleIdentNumber">The submodule ident number.</param>
            public Subslot(
                UInt16 subslotNumber,
                UInt32 submoduleIdentNumber)
            {
                // A subslot has no children; its serialized size is always 6 bytes.
                _subslotNumber = subslotNumber;
                _submoduleIdentNumber = submoduleIdentNumber;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Subslot"/> class 
            /// from an <see cref="EndianBinaryReader"/>.
            /// </summary>
            /// <param name="reader">The reader to use as source.</param>
            public Subslot(EndianBinaryReader reader)
                : base(reader)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Subslot"/> class 
            /// from a byte array by calling the <see cref="ProfinetDataBase.Deserialize(byte[])"/> method.
            /// </summary>
            /// <param name="data">The data.</param>
            public Subslot(byte[] data)
                : base(data)
            {
            }

            #region Serialization

            /// <summary>
            /// Deserializes the current instance of the class
            /// from the passed <see cref="EndianBinaryReader" />
            /// representation of the instance.
            /// </summary>
            /// <param name="reader">An instance of <see cref="EndianBinaryReader" />
            /// containing the serialized data of the class instance which
            /// shall be deserialized.</param>
            /// <exception cref="System.IO.InvalidDataException"></exception>
            protected override void DeserializeInternal(EndianBinaryReader reader)
            {
                // MinSize is 6 bytes: a 2-byte subslot number and a 4-byte submodule ident number.
                if (reader.BytesLeft < MinSize)
                    throw new InvalidDataException(string.Format("Remaining data size ({0} is smaller than required minimum size ({1}) for RealIdentificationDataBlock.Subslot class.",
                        reader.BytesLeft, MinSize));

                // SubslotNr: 0x0000..0xFFFF
                _subslotNumber = reader.ReadUInt16();

                // SubmoduleIdentNumber: 0x00000000..0xFFFFFFFF
                _submoduleIdentNumber = reader.ReadUInt32();
            }

            /// <summary>
            /// Serializes the current instance of the class 
            /// to an <see cref="EndianBinaryWriter" />.
            /// </summary>
            /// <param name="writer">An <see cref="EndianBinaryWriter" /> passed to the
            /// serialization method as a target.</param>
            protected override void SerializeInternal(EndianBinaryWriter writer)
            {
                // Written in the same order it is read: subslot number first, then ident number.
                writer.Write(_subslotNumber);

                writer.Write(_submoduleIdentNumber);
            }
            #endregion
        }
    }
}
