/*
 * Converts between byte arrays and uppercase hex text, two characters per byte, with an optional
 * start offset and byte count for working on a slice. The HART and generic helpers both use it for
 * payloads and addresses.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers
{
    internal static class InternalHexBinaryConverter
    {
        public static string ConvertBytesToHexBinary(byte[] data, uint firstPosition = 0, uint numberOfBytes = uint.MaxValue)
        {
            // The count is capped at the bytes left after firstPosition: 5 bytes, start 2 and the
            // default count give 3 bytes, or 6 characters.
            var numberOfBytesToConvert = (int)Math.Min((uint)data.Length - firstPosition, numberOfBytes);

            var builder = new StringBuilder(numberOfBytesToConvert * 2);

            foreach (var n in from b in data.Skip((int)firstPosition).Take(numberOfBytesToConvert) select b.ToString("X2", CultureInfo.InvariantCulture))
            {
                builder.Append(n);
            }

            return builder.ToString();
        }

        public static byte[] ConvertHexBinaryStringToBytes(string hexValue, uint offset = 0, uint numberOfBytes = uint.MaxValue)
        {
            // Counts bytes as (length + 1) / 2 minus the offset: "0A1B" with offset 1 gives one
            // byte, 0x1B.
            var result = new byte[Math.Min(((hexValue.Length + 1) / 2) - offset, numberOfBytes)];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = byte.Parse(hexValue.Substring((2 * (i + (int)offset)), 2), System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }

            return result;
        }
    }
}
