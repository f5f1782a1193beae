/*
 * Converts PROFIBUS connection points, acyclic read/write requests and their replies to and from
 * XML elements, and supplies offsets and helpers for reading a raw identification (IM0) response.
 * Each Create method has a Parse counterpart that first checks the element name and then reads
 * attributes with invariant-culture parsing, so numbers written in decimal by XAttribute read back
 * unchanged. Byte payloads travel as hex-binary text through InternalHexBinaryConverter in both
 * directions. The IM offset constants pair with BytesToUnsigned16 and GetVisibleString to cut a
 * received IM0 buffer into identification values.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;
using System.Diagnostics;
using System.Text;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers
{
    internal static class ProfibusProtocol
    {
        // IM related constants
        public const int ImOffsetManufacturerId = 10;
        /// <summary>
        /// Octet offsets into the IM0 response, where each field ends where the next begins: the
        /// order id spans octets 12–31 (12 + 20 = 32) and the serial number spans 32–47 (32 + 16 =
        /// 48), so the hardware revision starts at 48.
        /// </summary>
        public const int ImOffsetOrderId = 12;
        public const int ImLengthOrderId = 20;
        public const int ImOffsetSerialNumber = 32;
        public const int ImLengthSerialNumber = 16;
        /// <summary>
        /// Hardware revision, revision counter, profile id, profile specific type and IM supported
        /// are two octets apart and are ushort in the full CreateConnectionPointElement overload.
        /// The software revision gets four octets (50–53) and is passed as a string.
        /// </summary>
        public const int ImHardwareRevision = 48;
        public const int ImSoftwareRevision = 50;
        public const int ImRevisionCounter = 54;
        public const int ImProfileId = 56;
        public const int ImProfileSpecificType = 58;
        public const int ImImVersion = 60;
        public const int ImImSupported = 62;
        /// <summary>
        /// The last field, IM supported, occupies octets 62–63, giving the total length.
        /// </summary>
        public const int ImIm0Length = 64;

        public const int MaxSlaveAddress = 126;
        // the offsets of manufacturerIdentNumber and device id from the start of the im0 response.
        // the numbers are in octets.
        public const int OffsetDevManId = 10;
        public const int OffsetDevSerNum = 12;

        // byte encoding used when serializing and deserializing xml data.
        public static readonly Encoding Encoding = Encoding.UTF8;
        /// <summary>
        /// Only element names are in this namespace; the attribute names below are unqualified, so
        /// they carry no namespace in the XML.
        /// </summary>
        public static readonly XNamespace Namespace = "http://PI/2012/FDI/PROFILE/PROFIBUS";
        public static readonly XName NetworkElementName = Namespace + "Network";
        public static readonly XName ConnectionPointElementName = Namespace + "ConnectionPoint";
        public static readonly XName IdentificationElementName = Namespace + "Identification";
        public static readonly XName AddressAttributeName = "Address";
        public static readonly XName SendDataElementName = Namespace + "sendData";
        public static readonly XName ReceiveDataElementName = Namespace + "receiveData";
        public static readonly XName IdentNumberAttributeName = "Ident_Number";
        public static readonly XName ManufacturerIdAttributeName = "MANUFACTURER_ID";
        public static readonly XName OrderIdAttributeName = "ORDER_ID";
        public static readonly XName SerialNumberAttributeName = "SERIAL_NUMBER";
        public static readonly XName HardwareRevisionAttributeName = "HARDWARE_REVISION";
        public static readonly XName SoftwareRevisionAttributeName = "SOFTWARE_REVISION";
        public static readonly XName RevisionCounterAttributeName = "REV_COUNTER";
        public static readonly XName ProfileIdAttributeName = "PROFILE_ID";
        public static readonly XName ProfileSpeciicTypeAttributeName = "PROFILE_SPECIFIC_TYPE";
        public static readonly XName ImVersionAttributeName = "IM_VERSION";
        public static readonly XName ImSupportedAttributeName = "IM_SUPPORTED";
        public static readonly XName SlotAttributeName = "SLOT";
        public static readonly XName IndexAttributeName = "INDEX";
        public static readonly XName OperationAttributeName = "OPERATION";
        public static readonly XName RequestAttributeName = "REQUEST";
        public static readonly XName ReplyAttributeName = "REPLY";
        public static readonly XName ResponseCodesAttributeName = "RESPONSE_CODES";
        /// <summary>
        /// The member names are the OPERATION attribute text: CreateSendDataElement writes them
        /// with Enum.GetName and ParseSendDataElement reads them back with Enum.Parse.
        /// </summary>
        public enum OperationType : byte { READ = 0, WRITE }

        public const string SimplifiedName = "profibus";
        public const string CommunicationProfileDp = "profibus_dp";
        public const string CommunicationProfilePa = "profibus_pa";

        #region XML serialization
        /// <summary>
        /// Immutable result of ParseConnectionPointElement. SerialNumber and Orderid are null when
        /// their attributes are absent, and ManufacturerId is null when MANUFACTURER_ID is absent.
        /// </summary>
        internal class ProfibusConnectionPoint
        {
            public ProfibusConnectionPoint(byte address, ushort identNumber, ushort? manufacturerId, string serialNumber, string orderid)
            {
                Address = address;
                IdentNumber = identNumber;
                ManufacturerId = manufacturerId;
                SerialNumber = serialNumber;
                Orderid = orderid;
            }

            public byte Address { get; }
            public ushort IdentNumber { get; }
            public ushort? ManufacturerId { get; } // optional when profile specific type is either <255> or <0x800..?>
            public string SerialNumber { get; }
            public string Orderid { get; }
        }

        /// <summary>
        /// A null manufacturerId becomes null content, which LINQ to XML skips, so MANUFACTURER_ID
        /// is simply omitted. orderId and serialNumber must be non-null because XAttribute rejects
        /// a null value. Numbers are written in decimal, so identNumber 0x80A5 becomes "32933".
        /// </summary>
        internal static XElement CreateConnectionPointElement(byte address, ushort identNumber, ushort? manufacturerId, string orderId,
            string serialNumber)
        {
            var connectionPoint = new XElement(ConnectionPointElementName,
                new XElement(IdentificationElementName,
                    new XAttribute(IdentNumberAttributeName, identNumber),
                    new XAttribute(OrderIdAttributeName, orderId),
                    new XAttribute(SerialNumberAttributeName, serialNumber),
                    manufacturerId == null? null : new XAttribute(ManufacturerIdAttributeName, manufacturerId)
                ),
                new XAttribute(AddressAttributeName, address)
            );
            return connectionPoint;
        }

        /// <summary>
        /// Carries every IM0 field, manufacturerId is required here, and each string must be
        /// non-null. ParseConnectionPointElement reads back only the address, ident number,
        /// manufacturer id, serial number and order id, not the revision, profile or IM attributes.
        /// </summary>
        internal static XElement CreateConnectionPointElement(byte address, ushort identNumber, ushort manufacturerId,
            string orderId,
            string serialNumber, ushort hardwareRevision, string softwareRevision, ushort revisionCounter,
            ushort profileId, ushort profileSpeciicType, string imVersion, ushort imSupported)
        {
            var connectionPoint = new XElement(ConnectionPointElementName,
                new XElement(IdentificationElementName,
                    new XAttribute(IdentNumberAttributeName, identNumber),
                    new XAttribute(ManufacturerIdAttributeName, manufacturerId),
                    new XAttribute(OrderIdAttributeName, orderId),
                    new XAttribute(SerialNumberAttributeName, serialNumber),
                    new XAttribute(HardwareRevisionAttributeName, hardwareRevision),
                    new XAttribute(SoftwareRevisionAttributeName, softwareRevision),
                    new XAttribute(RevisionCounterAttributeName, revisionCounter),
                    new XAttribute(ProfileIdAttributeName, profileId),
                    new XAttribute(ProfileSpeciicTypeAttributeName, profileSpeciicType),
                    new XAttribute(ImVersionAttributeName, imVersion),
                    new XAttribute(ImSupportedAttributeName, imSupported)
                ),
                new XAttribute(AddressAttributeName, address)
            );
            return connectionPoint;
        }

        internal static ProfibusConnectionPoint ParseConnectionPointElement(XElement connectionPointElement)
        {
            if(connectionPointElement.Name != ConnectionPointElementName)
                throw new ArgumentException("Expected element named " + ConnectionPointElementName + " received " + connectionPointElement.Name);

            var addressAttribute = connectionPointElement.Attribute(AddressAttributeName);
            // A missing Address casts to null, and byte.Parse then throws ArgumentNullException.
            // Text above 255 throws OverflowException, so the address must fit in one byte.
            var address = byte.Parse((string)addressAttribute, CultureInfo.InvariantCulture);

            var identElement = connectionPointElement.Element(IdentificationElementName);
            if (identElement == null)
                throw new ArgumentException("Missing child element named " + IdentificationElementName);

            var identNumberAttribute = identElement.Attribute(IdentNumberAttributeName);
            // The ident number is mandatory and is decimal only, so hex text such as "0x80A5"
            // throws FormatException.
            var identNumber = ushort.Parse((string)identNumberAttribute, CultureInfo.InvariantCulture);

            var manufacturerIdAttribute = identElement.Attribute(ManufacturerIdAttributeName);
            // Stays null when absent, matching the optional attribute written by the short
            // CreateConnectionPointElement overload.
            var manId = manufacturerIdAttribute == null ? (ushort?)null : ushort.Parse((string)manufacturerIdAttribute, CultureInfo.InvariantCulture);

            var sernum = identElement.Attribute(SerialNumberAttributeName)?.Value;
            var orderId = identElement.Attribute(OrderIdAttributeName)?.Value;
            return new ProfibusConnectionPoint(address, identNumber, manId, sernum, orderId);

        }

        internal static XElement CreateSendDataElement(OperationType operation, ushort slot, ushort index,
            byte[] requestData)
        {
            // WRITE must carry data and READ must not. requestData must be non-null in both cases,
            // since Any() is called on it.
            if (operation == OperationType.WRITE && !requestData.Any())
            {
                throw new ArgumentException("Expected should not be null for Write Operation");
            }
            if (operation == OperationType.READ && requestData.Any())
            {
                throw new ArgumentException("Expected data should be null for Read Operation, but data found=" + requestData);
            }
            // GetName returns null for a value outside the enum, such as (OperationType)7, and
            // that value is rejected here. Otherwise op is "READ" or "WRITE".
            var op = Enum.GetName(typeof (OperationType), operation);
            if (string.IsNullOrEmpty(op))
                throw new ArgumentException("Operation could not be null");
            // Request bytes are stored as hex-binary text; for READ this is the conversion of an
            // empty array.
            var request = InternalHexBinaryConverter.ConvertBytesToHexBinary(requestData);
            return new XElement(SendDataElementName,
                new XAttribute(OperationAttributeName, op),
                new XAttribute(SlotAttributeName, slot),
                new XAttribute(IndexAttributeName, index),
                new XAttribute(RequestAttributeName, request));
        }

        internal static void ParseSendDataElement(XElement sendDataElement, out OperationType operation, out ushort slot,
            out ushort index, out byte[] requestData)
        {
            if (sendDataElement.Name != SendDataElementName)
                throw new ArgumentException("Expected element name " + SendDataElementName + ", received " + sendDataElement.Name);

            var slotAttribute = sendDataElement.Attribute(SlotAttributeName);
            // Slot and index must be present and decimal; a missing attribute casts to null and
            // ushort.Parse throws.
            slot = ushort.Parse((string)slotAttribute, CultureInfo.InvariantCulture);

            var indexAttribute = sendDataElement.Attribute(IndexAttributeName);
            index = ushort.Parse((string)indexAttribute, CultureInfo.InvariantCulture);

            var operationAttribute = sendDataElement.Attribute(OperationAttributeName);
            // The parse is case-sensitive and also accepts numeric text, so "1" parses as WRITE
            // while "read" throws.
            operation = (OperationType)Enum.Parse(typeof(OperationType), (string)operationAttribute);

            var requestAttribute = sendDataElement.Attribute(RequestAttributeName);
            // A missing REQUEST attribute is converted from empty text rather than null.
            var requestText = requestAttribute?.Value ?? string.Empty;
            requestData = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(requestText);
        }

        internal static XElement CreateReceiveDataElement(byte[] replyData, byte[] responseCodes)
        {
            // Both arrays go through the same hex-binary conversion, which ParseReceiveDataElement
            // reverses attribute by attribute.
            var replyText = InternalHexBinaryConverter.ConvertBytesToHexBinary(replyData);
            var codesText = InternalHexBinaryConverter.ConvertBytesToHexBinary(responseCodes);
            return new XElement(ReceiveDataElementName,
                new XAttribute(ReplyAttributeName, replyText),
                new XAttribute(ResponseCodesAttributeName, codesText));
        }

        internal static void ParseReceiveDataElement(XElement receiveDataElement, out byte[] replyData, out byte[] responseCodes)
        {
            if (receiveDataElement.Name != ReceiveDataElementName)
                throw new ArgumentException("Expected element name " + ReceiveDataElementName + ", received " +
                                            receiveDataElement.Name);


            // Unlike REQUEST in ParseSendDataElement, a missing REPLY or RESPONSE_CODES passes
            // null to the converter instead of empty text.
            var replyText = receiveDataElement.Attribute(ReplyAttributeName)?.Value;
            replyData = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(replyText);

            var codesAttribute = receiveDataElement.Attribute(ResponseCodesAttributeName);
            var codesText = (string)codesAttribute;
            responseCodes = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(codesText);
        }

        #endregion

        /// <summary>
        /// Get a unisigned 16 bit integer from a byte array.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static ushort BytesToUnsigned16(byte[] bytes, int offset = 0)
        {
            // The assertion runs only in debug builds; in release builds a short array fails with
            // IndexOutOfRangeException from the indexer.
            Debug.Assert(bytes.Length >= 2 + offset);
            // Big-endian: the first octet is the high byte, so {0x12, 0x34} at offset 0 gives
            // 0x1234 = 4660.
            return (ushort)(bytes[offset + 0] << 8 | bytes[offset + 1]);
        }

        public static string GetVisibleString(byte[] bytes, int offset, int count)
        {
            // Encoding here resolves to System.Text.Encoding, not the UTF-8 field. Octets above
            // 0x7F decode as '?', and padding such as trailing spaces is kept.
            return Encoding.ASCII.GetString(bytes, offset, count);
        }
    }

}
