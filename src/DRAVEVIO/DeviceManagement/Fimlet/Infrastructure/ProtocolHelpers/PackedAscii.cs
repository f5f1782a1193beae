/*
 * Packs text at six bits per character, four characters into three bytes, and unpacks it again.
 * Pack uppercases the text and pads it with spaces to characterCount, keeping the low 6 bits of
 * each character: 'A' (0x41) becomes 0x01 and a space stays 0x20. Unpack adds 0x40 to values below
 * 32, so 0x01 turns back into 'A'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers
{
    public static class PackedAscii
    {
        public static IEnumerable<byte> Pack(string text, int characterCount)
        {
            text = text.ToUpper(CultureInfo.InvariantCulture).PadRight(characterCount);
            // Three bytes per four characters: 8 characters give 6 bytes.
            var result = new byte[characterCount * 3 / 4];
            uint index = 0;

            var chars = text.ToCharArray();

            for (var i = 0; i < characterCount; i += 4)
            {
                uint decimalValue = 0;

                for (var j = 0; j < 4; ++j)
                {
                    decimalValue <<= 6;
                    decimalValue |= chars[i + j] & 0x3fu;
                }

                // On a little-endian machine b[0] is the lowest byte, so copying b[2], b[1], b[0]
                // writes the 24 packed bits most significant first.
                var b = BitConverter.GetBytes(decimalValue);

                for (var j = 0; j < 3; ++j)
                {
                    result[index + j] = b[2 - j];
                }

                index += 3;
            }

            return result;
        }

        public static string Unpack(byte[] packed)
        {
            if (packed == null)
            {
                throw new ArgumentNullException("packed");
            }

            var builder = new StringBuilder();
            var length = packed.Length;

            for (var i = 0; i < length; i += 3)
            {
                uint decimalValue = 0;

                for (var j = 0; j < 3; ++j)
                {
                    decimalValue <<= 8;
                    decimalValue |= packed[i + j];
                }

                // Shifts of 18, 12, 6 and 0 take the four 6-bit groups from highest to lowest, in
                // the order Pack stored them.
                var leftBitshift = 18;

                for (var j = 0; j < 4; ++j)
                {
                    var v = (decimalValue >> leftBitshift) & 0x3f;
                    leftBitshift -= 6;

                    if (v < 32)
                    {
                        v += 0x40;
                    }

                    builder.Append((char)v);
                }
            }

            return builder.ToString();
        }
    }
}
