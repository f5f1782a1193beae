/*
 * Builds and reads the XML of a generic-protocol connection point and reads the Header of a
 * sendData element. A connection point is an element with a hex-text Address attribute and an
 * Identification child that holds the device attributes. The address string is turned into UTF-8
 * bytes and then into uppercase hex through InternalHexBinaryConverter, and parsing reverses both
 * steps, so an address written by CreateConnectionPointElement reads back unchanged. The optional
 * serial number, tag and revision are left out when null and come back as null when absent.
 * Element names carry the namespace; attribute names do not.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers
{
    internal static class GenericProtocol
    {
        #region Public constants

        /// <summary>
        /// Only element names are built from this namespace. An element with the same local name in
        /// another namespace, such as the HART one, does not match.
        /// </summary>
        public static readonly XNamespace Namespace = "http://PI/2012/FDI/PROFILE/GenericProtocol";
        public static readonly XName NetworkElementName = Namespace + "Network";
        public static readonly XName ConnectionPointElementName = Namespace + "ConnectionPoint";
        public static readonly XName IdentificationElementName = Namespace + "Identification";
        /// <summary>
        /// Attribute names have no namespace, so they match plain unprefixed attributes on the
        /// elements above.
        /// </summary>
        public static readonly XName AddressAttributeName = "Address";
        public static readonly XName ManufacturerAttributeName = "Manufacturer";
        public static readonly XName DeviceModelAttributeName = "DeviceModel";
        public static readonly XName TagAttributeName = "Tag";
        public static readonly XName SerialNumberAttributeName = "SerialNumber";
        public static readonly XName DeviceRevisionAttributeName = "DeviceRevision";
        public static readonly XName SendDataElementName = Namespace + "sendData";
        public static readonly XName ReceiveDataElementName = Namespace + "receiveData";
        public static readonly XName RequestDataTypesElementName = Namespace + "RequestDataTypes";
        public static readonly XName ResponseDataTypesElementName = Namespace + "ResponseDataTypes";
        public static readonly XName ResponseCodesAttributeName = "RESPONSE_CODES";
        public static readonly XName HeaderAttributeName = "Header";
        public static readonly XName RequestDataAttributeName = "RequestData";
        public static readonly XName ResponseDataAttributeName = "ResponseData";
        public static readonly XName EddDataTypeInfoElementName = Namespace + "EddDataTypeInfo";
        public static readonly XName EddDataTypeAttributeName = "EddDataType";
        public static readonly XName SizeAttributeName = "Size";

        #endregion

        #region Custom data objects

        /// <summary>
        /// Carries the values returned by the single-argument ParseConnectionPointElement overload.
        /// ManufacturerId is declared nullable, but the constructor always sets it from a non-null
        /// ushort.
        /// </summary>
        internal class ConnectionPoint
        {
            public ConnectionPoint(
                string address,
                ushort manufacturer,
                ushort deviceModel,
                string serial,
                string tag,
                ushort? deviceRevision)
            {
                Address = address;
                ManufacturerId = manufacturer;
                DeviceModel = deviceModel;
                SerialNumber = serial;
                Tag = tag;
                DeviceRevision = deviceRevision;
            }

            public ushort? DeviceRevision { get; set; }

            public string Tag { get; set; }

            public ushort DeviceModel { get; set; }

            public string Address { get; set; }

            public ushort? ManufacturerId { get; set; }

            public string SerialNumber { get; set; }
        }

        #endregion

        /// <summary>
        /// Creates the connection point elelment.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="manufacturerId">The manufacturer id.</param>
        /// <param name="deviceModel">The device model.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="tag">The tag information in free text form.</param>
        /// <param name="deviceRevision">The device revision number.</param>
        internal static XElement CreateConnectionPointElement(string address, ushort manufacturerId, ushort deviceModel, string serialNumber = null, string tag = null, ushort? deviceRevision = null)
        {
            // Encoding is UTF-8, so the address "A1" becomes bytes 0x41 0x31 and then the hex text
            // "4131".
            var addressBytes = Encoding.GetBytes(address);
            var hexBinaryAddress = InternalHexBinaryConverter.ConvertBytesToHexBinary(addressBytes);

            // LINQ to XML skips null content, so each null in the conditionals removes that
            // attribute rather than writing an empty one. Numbers are written as decimal text.
            XElement connectionPoint = new XElement(ConnectionPointElementName,
                new XAttribute(AddressAttributeName, hexBinaryAddress),
                new XElement(IdentificationElementName,
                    new XAttribute(ManufacturerAttributeName, manufacturerId),
                    new XAttribute(DeviceModelAttributeName, deviceModel),
                    serialNumber == null ? null : new XAttribute(SerialNumberAttributeName, serialNumber),
                    tag == null ? null : new XAttribute(TagAttributeName, tag),
                    !deviceRevision.HasValue ? null : new XAttribute(DeviceRevisionAttributeName, deviceRevision.Value)
                    )
                );

            return connectionPoint;
        }

        /// <summary>
        /// Reverses CreateConnectionPointElement. Manufacturer and DeviceModel are required, while
        /// the other identification values are optional and come back as null when missing.
        /// </summary>
        internal static void ParseConnectionPointElement(
            XElement connectionPointElement,
            out string address,
            out ushort manufacturerId,
            out ushort deviceModel,
            out string serialNumber,
            out string tag,
            out ushort? deviceRevision)
        {
            // When there is no Identification child this is null, and the next line throws
            // NullReferenceException.
            XElement identificationElement = connectionPointElement.Element(IdentificationElementName);

            // The explicit int conversion of an XAttribute throws ArgumentNullException when the
            // attribute is missing and FormatException when its text is not an integer.
            manufacturerId = (ushort)(int)identificationElement.Attribute(ManufacturerAttributeName);
            deviceModel = (ushort)(int)identificationElement.Attribute(DeviceModelAttributeName);

            XAttribute serialNumberAttribute = identificationElement.Attribute(SerialNumberAttributeName);
            serialNumber = serialNumberAttribute != null
                ? (string)serialNumberAttribute
                : null;

            XAttribute tagAttribute = identificationElement.Attribute(TagAttributeName);
            tag = tagAttribute != null ? (string)tagAttribute : null;

            XAttribute deviceRevisionAttribute = identificationElement.Attribute(DeviceRevisionAttributeName);
            // Uses invariant-culture parsing, so "3" gives 3. Text that is not numeric, or a value
            // above 65535, throws instead of giving null.
            deviceRevision = deviceRevisionAttribute != null
                ? ushort.Parse((string)deviceRevisionAttribute, CultureInfo.InvariantCulture)
                : (ushort?)null;

            // Decodes the address last: hex "4131" becomes bytes 0x41 0x31, then "A1".
            string addressString = (string)connectionPointElement.Attribute(AddressAttributeName);
            var addressBytes = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(addressString);
            address = Encoding.GetString(addressBytes);
        }

        /// <summary>
        /// Runs the out-parameter overload and packs the results into a ConnectionPoint, so both
        /// overloads share the same failure cases.
        /// </summary>
        internal static ConnectionPoint ParseConnectionPointElement(XElement connectionPointElement)
        {
            string address;
            ushort manufacturerId;
            ushort deviceModel;
            string serialNumber;
            string tag;
            ushort? deviceRevision;

            ParseConnectionPointElement(connectionPointElement, out address, out manufacturerId, out deviceModel, out serialNumber, out tag, out deviceRevision);

            return new ConnectionPoint(address, manufacturerId, deviceModel, serialNumber, tag, deviceRevision);
        }
        
        /// <summary>
        /// Decodes only the Address attribute and does not touch Identification, so it works even
        /// when that child is missing.
        /// </summary>
        internal static string ParseAddressFromConnectionPointElement(XElement connectionPointElement)
        {
            string hexBinaryAddress = (string)connectionPointElement.Attribute(AddressAttributeName);
            var addressBytes = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(hexBinaryAddress);
            string address = Encoding.GetString(addressBytes);
            return address;
        }

        internal static string ParseHeaderFromSendDataElement(XElement sendDataElement)
        {
            // Compares the full name, namespace included, so a HART sendData element is rejected
            // here.
            if (sendDataElement.Name != SendDataElementName)
            {
                throw new ArgumentException("Expected element named " + SendDataElementName + ", received element named " + sendDataElement.Name);
            }

            XAttribute headerAttribute = sendDataElement.Attribute(HeaderAttributeName);
            
            // The explicit string conversion of a null XAttribute gives null, so a missing Header
            // returns null instead of throwing.
            return (string)headerAttribute;
        }

        public static readonly string OctetEnumValue = "OCTET";
        /// <summary>
        /// Used both when writing and when reading addresses. Both directions must use the same
        /// encoding for an address to survive the round trip.
        /// </summary>
        public static readonly System.Text.Encoding Encoding = System.Text.Encoding.UTF8;
    }
}
