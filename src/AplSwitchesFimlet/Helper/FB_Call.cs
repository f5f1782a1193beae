/*
 * Models a fieldbus call data unit and runs it over PROFINET. FB_Call holds an 8-byte big-endian
 * header (two version bytes, a 16-bit fieldbus type, a 16-bit control/status word and a 16-bit
 * error code) followed by free-form call data. The same word is read as a control code on requests
 * and as a status on responses. FB_Call_Helper writes a serialized request to one record index,
 * then polls that index with reads until the reply is not Busy or 20 seconds pass.
 * FB_Call_Profibus packs a PROFIBUS payload (address, slot, index, length, data) into the call
 * data and parses it back, including error details.
 */
namespace AplSwitchesFimlet.Helper
{
    using System;
    using System.IO;
    using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway;

    internal class FB_Call : ProfinetDataBase
    {
        /// <summary>
        /// The header alone is 8 bytes (version high, version low, type, control/status, error
        /// code), so a unit with empty call data is valid.
        /// </summary>
        public const int MinSize = 1 + 1 + 2 + 2 + 2;

        public const byte DefaultBlockVersionHigh = 1;
        public const byte DefaultBlockVersionLow = 0;

        /// <summary>
        /// These ordinals are not wire values. The Status property maps wire 0 to Done, 2 to Busy
        /// and 128 to Error, and every other value to Unknown.
        /// </summary>
        public enum FB_Call_Status
        {
            Done = 0,
            Busy = 1,
            Error = 2,
            Unknown = 3,
        }
        /// <summary>
        /// These ordinals are not wire values either. The Control property maps Cancel to 0, Write
        /// to 2 and Read to 4.
        /// </summary>
        public enum FB_Call_Control
        {
            Read = 0,
            Write = 1,
            Cancel = 2,
            Unknown = 3,
        }

        /// <summary>
        /// Compared with the 16-bit error code from the header. FB_Call_Profibus uses
        /// FieldbusWriteError to tell a failed write from a failed read.
        /// </summary>
        public enum FB_Call_ErrorCode : ushort
        {
            NoError = 0,
            FieldbusWriteError = 32854,
            FieldbusReadError = 32855,
            NoPaDevice = 37397,
        }

        protected byte _blockVersionHigh;
        protected byte _blockVersionLow;
        protected ushort _fieldbusSpecificType;
        protected ushort _errorCode;
        /// <summary>
        /// One wire word shared by Control and Status, so the same value reads two ways. For
        /// example, 2 is Write as a control but Busy as a status, and 0 is Cancel or Done.
        /// </summary>
        private ushort _controlOrStatus;
        protected byte[] _callData;

        /// <summary>
        /// Gives version 1.0 and empty call data. The type and control word stay 0, which reads
        /// back as Control Cancel or Status Done.
        /// </summary>
        public FB_Call()
        {
            _blockVersionHigh = DefaultBlockVersionHigh;
            _blockVersionLow = DefaultBlockVersionLow;
            _callData = new byte[0];
        }

        public FB_Call(
            ushort fieldbusSpecificType,
            FB_Call_Control control
        ) : this()
        {
            _fieldbusSpecificType = fieldbusSpecificType;
            Control = control;
        }

        public FB_Call(
            ushort fieldbusSpecificType,
            FB_Call_Control control,
            byte[] data
        ) : this(fieldbusSpecificType, control)
        {
            _callData = data;
        }

        /// <summary>
        /// Copies the header fields and the call data reference. The new instance therefore shares
        /// the same byte array as fbCall rather than owning a separate copy.
        /// </summary>
        public FB_Call(FB_Call fbCall)
        {
            _blockVersionHigh = fbCall._blockVersionHigh;
            _blockVersionLow = fbCall._blockVersionLow;
            _fieldbusSpecificType = fbCall._fieldbusSpecificType;
            _errorCode = fbCall._errorCode;
            _controlOrStatus = fbCall._controlOrStatus;
            _callData = fbCall.CallData;
        }

        /// <summary>
        /// The base constructor calls the virtual DeserializeInternal. A subclass such as
        /// FB_Call_Profibus therefore has its own override run here, before its constructor body.
        /// </summary>
        public FB_Call(byte[] data) : base(data)
        { }

        public FB_Call(EndianBinaryReader reader) : base(reader)
        { }

        public byte BlockVersionHigh => _blockVersionHigh;

        public byte BlockVersionLow => _blockVersionLow;

        public ushort FieldbusSpecificType => _fieldbusSpecificType;

        public ushort ErrorCode => _errorCode;

        public ushort ControlOrStatusRaw
        {
            get => _controlOrStatus;
            protected set => _controlOrStatus = value;
        }

        public byte[] CallData => _callData;

        /// <summary>
        /// Meaningful on responses. For example, a received word of 128 gives Error, while a word
        /// of 4 (Read on a request) gives Unknown.
        /// </summary>
        public FB_Call_Status Status
        {
            get
            {
                switch (_controlOrStatus)
                {
                    case 0:
                        return FB_Call_Status.Done;
                    case 2:
                        return FB_Call_Status.Busy;
                    case 128:
                        return FB_Call_Status.Error;
                    default:
                        return FB_Call_Status.Unknown;
                }
            }
        }

        public FB_Call_Control Control
        {
            get
            {
                switch (_controlOrStatus)
                {
                    case 0:
                        return FB_Call_Control.Cancel;
                    case 2:
                        return FB_Call_Control.Write;
                    case 4:
                        return FB_Call_Control.Read;
                    default:
                        return FB_Call_Control.Unknown;
                }
            }
            // Any enum value other than Cancel, Write or Read, including Unknown, throws
            // ArgumentException, so the word only ever holds 0, 2 or 4 when set this way.
            protected set
            {
                switch (value)
                {
                    case FB_Call_Control.Cancel:
                        _controlOrStatus = 0;
                        break;
                    case FB_Call_Control.Write:
                        _controlOrStatus = 2;
                        break;
                    case FB_Call_Control.Read:
                        _controlOrStatus = 4;
                        break;
                    default:
                        throw new ArgumentException("Unknown value", nameof(Control));
                }
            }
        }

        protected override void DeserializeInternal(EndianBinaryReader reader)
        {
            // Fewer than 8 bytes throws. Exactly 8 bytes gives a header with empty call data.
            if (reader.BytesLeft < MinSize)
            {
                throw new InvalidDataException("Passed data is too short to be a valid FB_Call data unit.");
            }

            _blockVersionHigh = reader.ReadByte();
            _blockVersionLow = reader.ReadByte();

            _fieldbusSpecificType = reader.ReadUInt16();
            // Read big-endian, because ProfinetDataBase only deserializes with big-endian readers.
            _controlOrStatus = reader.ReadUInt16();
            _errorCode = reader.ReadUInt16();

            // The unit has no length field, so every byte after the header becomes call data.
            if (reader.BytesLeft > 0)
            {
                _callData = reader.ReadBytes(reader.BytesLeft);
            }
            else
            {
                _callData = new byte[0];
            }
        }

        protected override void SerializeInternal(EndianBinaryWriter writer)
        {
            writer.Write(_blockVersionHigh);
            writer.Write(_blockVersionLow);
            writer.Write(_fieldbusSpecificType);
            writer.Write(_controlOrStatus);
            writer.Write(_errorCode);

            // Null or empty call data writes just the 8-byte header.
            if (_callData != null && _callData.Length > 0)
            {
                writer.Write(_callData);
            }
        }
    }

    internal static class FB_Call_Helper
    {
        /// <summary>
        /// The same record index is used for the write that sends the request and for every read
        /// that polls the reply.
        /// </summary>
        private const ushort FbCallIndex = 0xB1C2;

        /// <summary>
        /// Performs the FieldBus Call. Sends out a request with the content passed per parameter request and
        /// receives a response to return back to the caller. Will repeat the polling in case a busy status is 
        /// transmitted from the neuro node.
        /// </summary>
        public static async System.Threading.Tasks.Task<FB_Call> PerformFbCallAsync(
            DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.IExecutionContext executionContext,
            ChannelScannerFactory.FapLocation fap,
            FB_Call request,
            DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.ILogger logger,
            string logPrefix = null
        )
        {
            string sError;

            // A null logPrefix concatenates as empty, so logging works without a caller prefix.
            logPrefix += $" > PerformFbCallAsync > Channel={fap.Channel} > ";

            // The request is serialized, hex-encoded and sent as a PROFINET write to the FAP's
            // API, slot and subslot.
            var requestFrame = DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfinetProtocol.CreateSendDataElement(
                DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfinetProtocol.ProfinetOperationType.WRITE,
                fap.Api,
                fap.Slot,
                fap.SubSlot,
                FbCallIndex,
                DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.InternalHexBinaryConverter.ConvertBytesToHexBinary(request.Serialize())
            );

            // The poll is a read with no payload and is reused unchanged for every iteration.
            var pollFrame = DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfinetProtocol.CreateSendDataElement(
                DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfinetProtocol.ProfinetOperationType.READ,
                fap.Api,
                fap.Slot,
                fap.SubSlot,
                FbCallIndex
            );

            logger.Debug(() => logPrefix + $"send request: {requestFrame}");
            var response = await executionContext.TransferAsync(requestFrame);
            logger.Debug(() => logPrefix + $"send request completed: {response?.ToString() ?? "<null>"}");

            // A failed write ends the call with GatewayFimletException. The error code is Timeout
            // when the response codes match the RPC timeout pattern, and General otherwise.
            if (!new ProfinetResponse(response).Success)
            {
                sError = logPrefix + "sending request failed";
                ProfinetResponse pr = new ProfinetResponse(response);
                var gatewayError = DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletErrorCode.General;
                if (pr.IsRpcTimeoutError())
                {
                    gatewayError = DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletErrorCode.Timeout;
                    sError += "(RPC Timeout)";
                }
                logger.Error(() => sError, pr.Exception);
                throw new DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletException(gatewayError, executionContext.Connection.ConnectedChannel, sError, pr.Exception);
            }

            // The 20-second window uses the local clock and is checked after each poll, so at
            // least one poll always runs. Polls are sent back to back with no wait between them.
            var startTime = DateTime.Now;
            do
            {
                logger.Debug(() => logPrefix + $"poll response: {pollFrame}");
                response = await executionContext.TransferAsync(pollFrame);
                logger.Debug(() => logPrefix + $"poll response completed: {response?.ToString() ?? "<null>"}");

                if (!new ProfinetResponse(response).Success)
                {
                    sError = logPrefix + "polling for response failed";
                    ProfinetResponse pr = new ProfinetResponse(response);
                    var gatewayError = DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletErrorCode.General;
                    if (pr.IsRpcTimeoutError())
                    {
                        gatewayError = DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletErrorCode.Timeout;
                        sError += "(RPC Timeout)";
                    }
                    logger.Error(() => sError, pr.Exception);
                    throw new DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletException(gatewayError, executionContext.Connection.ConnectedChannel, sError, pr.Exception);
                }

                FB_Call fbCall;
                try
                {
                    // The reply is parsed as a plain FB_Call. A caller that needs PROFIBUS fields
                    // can rebuild one through the FB_Call_Profibus(FB_Call) constructor.
                    fbCall = new FB_Call(new ProfinetResponse(response).ResponseData);
                }
                catch (Exception ex)
                {
                    sError = logPrefix + "Exception during parsing of FB_Call response!";
                    logger.Error(() => sError, ex);
                    // Parse failures are reported with the Timeout gateway error code, wrapping
                    // the parse exception.
                    throw new DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletException(DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletErrorCode.Timeout, executionContext.Connection.ConnectedChannel, sError, ex);
                }

                // Any status other than Busy ends the loop, including Error and Unknown. The
                // caller must check Status on the returned call.
                if (fbCall.Status != FB_Call.FB_Call_Status.Busy)
                {
                    logger.Debug(() => logPrefix + "completed");
                    return fbCall;
                }
            } while (DateTime.Now - startTime < TimeSpan.FromSeconds(20));

            // Reached only when every poll within 20 seconds returned Busy.
            sError = logPrefix + "No response from device (timeout)";
            logger.Error(() => sError);
            throw new DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletException(DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.GatewayFimletErrorCode.Timeout, executionContext.Connection.ConnectedChannel, sError);
        }
    }

    /// <summary>
    /// Fills the FB_Call data with a big-endian PROFIBUS payload: device address, slot and index
    /// bytes, then either a length byte and data, or three error bytes on Error.
    /// </summary>
    internal class FB_Call_Profibus : FB_Call
    {
        public enum FB_Call_Profibus_Type
        {
            Read = 0,
            Write = 1,
        }
        /// <summary>
        /// MinPayloadSize covers address, slot and index. ErrorPayloadSize adds error decode, code
        /// 1 and code 2. DoneMinPayloadSize adds the length byte.
        /// </summary>
        public const int MinPayloadSize = 1 + 1 + 1;
        public const int ErrorPayloadSize = 1 + 1 + 1 + 1 + 1 + 1;
        public const int DoneMinPayloadSize = 1 + 1 + 1 + 1;

        /// <summary>
        /// Hides the base MinSize with 8 + 3 = 11 bytes. Deserialization checks the header and the
        /// payload sizes separately.
        /// </summary>
        public new const int MinSize = FB_Call.MinSize + MinPayloadSize;

        private FB_Call_Profibus_Type _type;

        private byte _deviceAddress;
        private byte _slot;
        private byte _index;
        /// <summary>
        /// For a read request this is the requested byte count while _data stays empty. Otherwise
        /// it equals _data.Length.
        /// </summary>
        private int _dataLength;
        private byte[] _data;

        private byte _errorDecode;
        private byte _errorCode1;
        private byte _errorCode2;

        /// <summary>
        /// Starts as a PROFIBUS read, with control word 4, empty data and length 0.
        /// </summary>
        public FB_Call_Profibus() : base(
            (ushort) ProfinetTypes.FieldbusSpecificType.PROFIBUS,
            FB_Call_Control.Read
        )
        {
            _type = FB_Call_Profibus_Type.Read;
            _data = new byte[0];
            _dataLength = 0;
        }

        public FB_Call_Profibus(
            FB_Call_Profibus_Type type,
            byte deviceAddress,
            byte slot, 
            byte index
        ) : this()
        {
            // Set through the property so the control word follows the type.
            Type = type;
            _deviceAddress = deviceAddress;
            _slot = slot;
            _index = index;
        }

        /// <summary>
        /// A read request. The length, 240 by default, is sent in the length byte and no data bytes
        /// follow.
        /// </summary>
        public FB_Call_Profibus(
            byte deviceAddress,
            byte slot, 
            byte index,
            byte length = 240
        ) : this(FB_Call_Profibus_Type.Read, deviceAddress, slot, index)
        {
            _dataLength = length;
        }

        /// <summary>
        /// A write request. Null data keeps the empty array, giving a write with length 0.
        /// </summary>
        public FB_Call_Profibus(
            byte deviceAddress, 
            byte slot, 
            byte index,
            byte[] data
        ) : this(FB_Call_Profibus_Type.Write, deviceAddress, slot, index)
        {
            if (data != null)
            {
                _data = data;
            }

            _dataLength = _data.Length;
        }

        public static FB_Call_Profibus CreateReadRequest(
            byte deviceAddress,
            byte slot,
            byte index,
            byte length = 240
        )
        {
            return new FB_Call_Profibus(deviceAddress, slot, index, length);
        }

        public static FB_Call_Profibus CreateWriteRequest(
            byte deviceAddress,
            byte slot,
            byte index,
            byte[] data
        )
        {
            return new FB_Call_Profibus(deviceAddress, slot, index, data);
        }

        /// <summary>
        /// Reinterprets an already parsed FB_Call, such as one returned by PerformFbCallAsync. The
        /// base copy shares the call data, which is then parsed as a PROFIBUS payload using the
        /// copied status word.
        /// </summary>
        public FB_Call_Profibus(FB_Call fbCall) : base(fbCall)
        {
            DeserializePayload(_callData);
        }

        /// <summary>
        /// The base constructor chain runs this class's DeserializeInternal, so the header checks
        /// and payload parsing happen here.
        /// </summary>
        public FB_Call_Profibus(byte[] data) : base(data)
        { }

        public FB_Call_Profibus(EndianBinaryReader reader) : base(reader)
        { }

        /// <summary>
        /// Setting Write sets the control to Write (2). Setting Read sets it to Read (4).
        /// </summary>
        public FB_Call_Profibus_Type Type
        {
            get => _type;
            set
            {
                _type = value;
                Control = _type == FB_Call_Profibus_Type.Write ? FB_Call_Control.Write : FB_Call_Control.Read;
            }
        }

        public byte DeviceAddress
        {
            get => _deviceAddress;
            set => _deviceAddress = value;
        }

        public byte Slot
        {
            get => _slot;
            set => _slot = value;
        }

        public byte Index
        {
            get => _index;
            set => _index = value;
        }

        public byte[] Data
        {
            get => _data;
            // Keeps _dataLength equal to the new data length, treating null as empty.
            set
            {
                _data = value ?? new byte[0];
                _dataLength = _data.Length;
            }
        }

        public int DataLength
        {
            get => _dataLength;
            // A free length is allowed only while Data is empty, as for read requests. For
            // example, with 5 bytes of data, setting 5 works but setting 10 throws.
            set
            {
                if (value != _data.Length && _data.Length != 0)
                {
                    throw new ArgumentException("DataLength can only bet set if Data field is empty!");
                }
                _dataLength = value;
            }
        }

        public byte ErrorDecode => _errorDecode;

        public byte ErrorCode1 => _errorCode1;

        public byte ErrorCode2 => _errorCode2;

        /// <summary>
        /// The header must be read first, because the type and version checks and the payload parse
        /// all use fields the base fills in.
        /// </summary>
        protected override void DeserializeInternal(EndianBinaryReader reader)
        {
            // Call base implementation first. This will recursively call itself until base class is reached.
            base.DeserializeInternal(reader);

            // _controlOrStatus (as well as _errorCode) are read in base classes ==> consistency test follows here.
            if (_fieldbusSpecificType != (ushort)ProfinetTypes.FieldbusSpecificType.PROFIBUS)
            {
                throw new InvalidDataException("Invalid FieldbusSpecificType for FB_Call_Profibus.");
            }

            if (_blockVersionHigh != DefaultBlockVersionHigh)
            {
                throw new InvalidDataException("Invalid BlockVersionHigh for FB_Call_Profibus.");
            }

            DeserializePayload(_callData);
        }

        public virtual void DeserializePayload(byte[] data)
        {
            // The call data is parsed with its own big-endian reader, separate from the outer one.
            var reader = new EndianBinaryReader(data, Endianness.BigEndian);
            DeserializePayload(reader);
            reader.Close();
        }

        public virtual void DeserializePayload(EndianBinaryReader reader)
        {
            if (reader.Endian != Endianness.BigEndian)
            {
                throw new ArgumentException("reader must be adjusted to big endian!", nameof(reader));
            }
            if (reader.BytesLeft < MinPayloadSize)
            {
                throw new InvalidDataException("Passed data is too short to be a valid FB_Call_Profibus data unit.");
            }

            _deviceAddress = reader.ReadByte();
            _slot = reader.ReadByte();
            _index = reader.ReadByte();

            // The branch depends on the response status, so this parse only fits received units. A
            // request whose word is 2 (Write) reads as Busy and takes the last branch.
            if (Status == FB_Call_Status.Error)
            {
                if (reader.BytesLeft < ErrorPayloadSize - MinPayloadSize)
                {
                    throw new InvalidDataException("Passed data is too short to be a valid FB_Call_Profibus 'error' data unit.");
                }

                _errorDecode = reader.ReadByte();
                _errorCode1 = reader.ReadByte();
                _errorCode2 = reader.ReadByte();

                // The failed call's type comes from the 16-bit header error code.
                // FieldbusWriteError gives Write, and any other code gives Read.
                _type = ErrorCode == (ushort)FB_Call_ErrorCode.FieldbusWriteError ? FB_Call_Profibus_Type.Write : FB_Call_Profibus_Type.Read;

                _data = new byte[0];
                _dataLength = 0;
            }
            else if (Status == FB_Call_Status.Done)
            {
                if (reader.BytesLeft < DoneMinPayloadSize - MinPayloadSize)
                {
                    throw new InvalidDataException("Passed data is too short to be a valid FB_Call_Profibus 'done' data unit.");
                }

                // The declared length must equal the remaining bytes exactly. For example, a
                // 9-byte payload of 3 + 1 + 5 with length 5 passes, while one extra trailing byte
                // throws.
                _dataLength = reader.ReadByte();

                if (_dataLength != reader.BytesLeft)
                {
                    throw new InvalidDataException("Passed data is incosistent. Declared data length does not match the size of the real data.");
                }

                // Data in a Done reply means a read result. Zero length means a write
                // acknowledgement.
                if (_dataLength > 0)
                {
                    _type = FB_Call_Profibus_Type.Read;
                    _data = reader.ReadBytes(_dataLength);
                }
                else
                {
                    _type = FB_Call_Profibus_Type.Write;
                    _data = new byte[0];
                }
            }
            else
            {
                // Busy or Unknown replies carry no data, and _type keeps its previous value.
                _data = new byte[0];
                _dataLength = 0;
            }
        }

        protected override void SerializeInternal(EndianBinaryWriter writer)
        {
            // The payload is written into _callData first, so the base header writer emits it
            // after the header. Serializing therefore replaces _callData.
            MemoryStream ms = new MemoryStream();
            var payloadWriter = new EndianBinaryWriter(ms, Endianness.BigEndian);
            SerializePayload(payloadWriter);

            _callData = ms.ToArray();

            payloadWriter.Close();

            base.SerializeInternal(writer);
        }

        public virtual void SerializePayload(EndianBinaryWriter writer)
        {
            if (writer.Endian != Endianness.BigEndian)
            {
                throw new ArgumentException("writer must be adjusted to big endian!", nameof(writer));
            }

            writer.Write(_deviceAddress);
            writer.Write(_slot);
            writer.Write(_index);

            // A mismatch is allowed only when _data is empty, which is a read request carrying a
            // requested length.
            if (_dataLength != _data.Length && _data.Length != 0)
            {
                throw new InvalidDataException("_dataLength field is not is sync with _data.length field.");
            }

            // The length travels in one byte, so anything above 255 is rejected. This can only
            // come from a Data array longer than 255 bytes.
            if (_dataLength > byte.MaxValue)
            {
                throw new InvalidDataException(string.Format("Maximum data length is {0} bytes but _dataLength is {1}.", byte.MaxValue, _dataLength));
            }

            writer.Write((byte)_dataLength);
            if (_data.Length > 0)
            {
                writer.Write(_data);
            }
        }
    }
}
