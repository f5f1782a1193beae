// Stands in for the Ethernet-APL rail switch: answers the fimlet's PROFINET reads and writes from
// the state given in a network file, in the byte layouts the fimlet reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DeviceManagementHost
{
    /// <summary>
    /// A switch with its FAPs (fieldbus access points) and the PA devices behind each, read from
    /// <c>&lt;Network&gt;&lt;Switch VendorID DeviceID DNSName MAC&gt;&lt;Fap Slot Subslot Name?&gt;&lt;Device
    /// Address IdentNumber ManufacturerId OrderId SerialNumber&gt;&lt;Parameter Slot Index Value/&gt;</c>.
    /// </summary>
    public sealed class SimulatedSwitch
    {
        private const uint FieldbusIntegrationApi = 0x4600;
        private const string Success = "00000000";
        /// <summary>
        /// Any response code other than zero tells the fimlet that the request failed.
        /// </summary>
        private const string ErrorResponseCodes = "DE80B000";
        private static readonly XNamespace Profinet = "http://PI/FDI/2012/PROFILE/PROFINET";

        private readonly List<Fap> _faps;

        private SimulatedSwitch(XElement switchElement)
        {
            ConnectionPoint = new XElement(Profinet + "ConnectionPoint",
                new XElement(Profinet + "Identification",
                    new XAttribute("VendorID", $"0x{Number(switchElement, "VendorID"):x}"),
                    new XAttribute("DeviceID", $"0x{Number(switchElement, "DeviceID"):x}")),
                switchElement.Attribute("MAC"),
                switchElement.Attribute("DNSName"));
            _faps = switchElement.Elements("Fap").Select((fap, position) => new Fap(fap, (uint)position + 1)).ToList();
        }

        public static SimulatedSwitch FromXml(XElement network)
        {
            return new SimulatedSwitch(network.Element("Switch"));
        }

        /// <summary>
        /// The PROFINET ConnectionPoint under which the host found the switch.
        /// </summary>
        public XElement ConnectionPoint { get; }

        /// <summary>
        /// Answers one PROFINET sendData with its receiveData.
        /// </summary>
        public XElement Answer(XElement sendData)
        {
            uint api = Number(sendData, "API"), slot = Number(sendData, "SLOT"), subslot = Number(sendData, "SUBSLOT"), index = Number(sendData, "INDEX");
            var fap = api == FieldbusIntegrationApi ? _faps.Find(f => f.Slot == slot && f.Subslot == subslot) : null;
            byte[] reply = null;
            if ((string)sendData.Attribute("OPERATION") == "READ")
            {
                reply = api == FieldbusIntegrationApi && slot == 0 && subslot == 1 && index == 0xF000 ? RealIdentificationData() : fap?.Read(index);
            }
            else if ((string)sendData.Attribute("OPERATION") == "WRITE" && index == 0xB1C2)
            {
                reply = fap?.Request(Convert.FromHexString((string)sendData.Attribute("REQUEST")));
            }

            return new XElement("receiveData",
                new XAttribute("REPLY", reply == null ? "" : Convert.ToHexString(reply)),
                new XAttribute("RESPONSE_CODES", reply == null ? ErrorResponseCodes : Success));
        }

        /// <summary>
        /// RealIdentificationData block (type 0x0013, version 1.1) listing the FAPs' slots and
        /// subslots under the fieldbus integration API.
        /// </summary>
        private byte[] RealIdentificationData()
        {
            var data = new List<byte>();
            Add(data, 1, 2);
            Add(data, FieldbusIntegrationApi, 4);
            var slots = _faps.GroupBy(fap => fap.Slot).ToList();
            Add(data, (uint)slots.Count, 2);
            foreach (var slot in slots)
            {
                Add(data, slot.Key, 2);
                // The module ident number is always 0 in this stub, and so is the submodule ident
                // number written after each subslot. A PROFINET device reports the ident numbers
                // of its plugged modules and submodules in these fields.
                Add(data, 0, 4);
                Add(data, (uint)slot.Count(), 2);
                foreach (var fap in slot)
                {
                    Add(data, fap.Subslot, 2);
                    Add(data, 0, 4);
                }
            }

            var block = new List<byte>();
            Add(block, 0x0013, 2);
            Add(block, (uint)data.Count + 2, 2);
            block.AddRange(new byte[] { 1, 1 });
            block.AddRange(data);
            return block.ToArray();
        }

        /// <summary>
        /// Big-endian, as PROFINET carries numbers.
        /// </summary>
        private static void Add(List<byte> bytes, uint value, int size)
        {
            for (var shift = (size - 1) * 8; shift >= 0; shift -= 8)
            {
                bytes.Add((byte)(value >> shift));
            }
        }

        private static byte[] Text(string text, int size)
        {
            return Encoding.ASCII.GetBytes((text ?? "").PadRight(size).Substring(0, size));
        }

        private static uint Number(XElement element, string attributeName)
        {
            var text = (string)element.Attribute(attributeName);
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : uint.Parse(text, CultureInfo.InvariantCulture);
        }

        private sealed class Fap
        {
            private readonly uint _channel;
            private readonly string _name;
            private readonly List<Device> _devices;
            private byte[] _pendingRequest;
            private bool _busyAnswered;

            public Fap(XElement fap, uint channel)
            {
                Slot = Number(fap, "Slot");
                Subslot = Number(fap, "Subslot");
                _name = (string)fap.Attribute("Name");
                _channel = channel;
                _devices = fap.Elements("Device").Select(device => new Device(device)).ToList();
            }

            public uint Slot { get; }

            public uint Subslot { get; }

            public byte[] Read(uint index)
            {
                switch (index)
                {
                    case 0x2000:
                        return new[] { (byte)_devices.Count };
                    case 0x2003:
                        if (_name == null)
                        {
                            return null;
                        }
                        var name = new List<byte>();
                        Add(name, _channel, 4);
                        name.AddRange(Text(_name, 64));
                        return name.ToArray();
                    case 0xB001:
                        var discovery = new List<byte> { 1, 0 };
                        Add(discovery, 1, 2);
                        for (uint address = 0; address <= 126; address++)
                        {
                            Add(discovery, _devices.Find(device => device.Address == address)?.IdentNumber ?? 0, 2);
                        }
                        return discovery.ToArray();
                    case 0xB1C2:
                        return Poll();
                }

                return index >= 0x2200 && index <= 0x2200 + 126 ? _devices.Find(device => device.Address == index - 0x2200)?.IAm() : null;
            }

            /// <summary>
            /// Takes an FB_Call PROFIBUS request; the reads of index 0xB1C2 that follow answer it.
            /// </summary>
            public byte[] Request(byte[] fbCall)
            {
                _pendingRequest = fbCall;
                _busyAnswered = false;
                return Array.Empty<byte>();
            }

            /// <summary>
            /// Busy on the first poll after a request, then the result.
            /// </summary>
            private byte[] Poll()
            {
                if (_pendingRequest == null)
                {
                    return null;
                }

                if (!_busyAnswered)
                {
                    _busyAnswered = true;
                    return FbCallResponse(0x0002, 0, Array.Empty<byte>());
                }

                var request = _pendingRequest;
                _pendingRequest = null;
                // header: version (2), fieldbus type (2), control (2: 4 read, 2 write), error code (2)
                var isWrite = request[5] == 2;
                byte address = request[8], slot = request[9], index = request[10];
                var payload = new List<byte> { address, slot, index };

                var device = _devices.Find(d => d.Address == address);
                if (device == null)
                {
                    payload.AddRange(new byte[] { 0, 0, 0 });
                    return FbCallResponse(0x0080, 0x9215, payload);
                }

                if (!device.Parameters.TryGetValue((slot, index), out var value))
                {
                    payload.AddRange(new byte[] { 0x80, 0xB0, 0x00 });
                    return FbCallResponse(0x0080, isWrite ? 0x8056u : 0x8057u, payload);
                }

                if (isWrite)
                {
                    device.Parameters[(slot, index)] = request.Skip(12).Take(request[11]).ToArray();
                    payload.Add(0);
                }
                else
                {
                    payload.Add((byte)value.Length);
                    payload.AddRange(value);
                }

                return FbCallResponse(0x0000, 0, payload);
            }

            private static byte[] FbCallResponse(uint status, uint errorCode, IEnumerable<byte> payload)
            {
                var response = new List<byte> { 1, 0 };
                Add(response, 1, 2);
                Add(response, status, 2);
                Add(response, errorCode, 2);
                response.AddRange(payload);
                return response.ToArray();
            }
        }

        private sealed class Device
        {
            private readonly uint _manufacturerId;
            private readonly string _orderId;
            private readonly string _serialNumber;

            public Device(XElement device)
            {
                Address = Number(device, "Address");
                IdentNumber = Number(device, "IdentNumber");
                _manufacturerId = Number(device, "ManufacturerId");
                _orderId = (string)device.Attribute("OrderId");
                _serialNumber = (string)device.Attribute("SerialNumber");
                Parameters = device.Elements("Parameter").ToDictionary(
                    parameter => ((byte)Number(parameter, "Slot"), (byte)Number(parameter, "Index")),
                    parameter => Convert.FromHexString((string)parameter.Attribute("Value")));
            }

            public uint Address { get; }

            public uint IdentNumber { get; }

            public Dictionary<(byte Slot, byte Index), byte[]> Parameters { get; }

            /// <summary>
            /// The 388-byte I-am record: version 1.0.0, slave location, address, ident number (4)
            /// and its setpoint (2), 40 bytes diagnosis, local fieldbus id 0 and profile 0x36,
            /// manufacturer id, order id (20) and serial number (16), zero padded.
            /// </summary>
            public byte[] IAm()
            {
                var record = new List<byte> { 1, 0, 0, 0, 0, (byte)Address };
                Add(record, IdentNumber, 4);
                Add(record, IdentNumber, 2);
                record.AddRange(new byte[40]);
                record.AddRange(new byte[] { 0x00, 0x36 });
                Add(record, _manufacturerId, 2);
                record.AddRange(Text(_orderId, 20));
                record.AddRange(Text(_serialNumber, 16));
                record.AddRange(new byte[388 - record.Count]);
                return record.ToArray();
            }
        }
    }
}
