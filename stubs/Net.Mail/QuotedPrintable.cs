// Stand-in for the quoted-printable helpers of the Net.Mail / Net.Mime mail library (not served by
// any registry), written from its callers and their test. Decode hands the quoted-printable work on
// to MimeKit's decoder; the decoded bytes are read as UTF-8.
using System;
using System.Collections.Generic;
using System.Text;

namespace Net.Mime
{
    public static class QuotedPrintable
    {
        /// <summary>
        /// The character of one UTF-8 sequence given as hex digits, e.g. "C5A1" gives 'š'. A
        /// sequence outside the 16-bit range gives the first half of its surrogate pair.
        /// </summary>
        public static char DecodeUtf8ToUnicodeChar(string hex)
        {
            if (hex == null)
            {
                throw new ArgumentNullException("hex");
            }
            if (hex.Length == 0 || hex.Length % 2 != 0)
            {
                throw new FormatException("A UTF-8 sequence needs an even number of hex digits: " + hex);
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int high = HexValue(hex[2 * i]);
                int low = HexValue(hex[2 * i + 1]);
                if (high < 0 || low < 0)
                {
                    throw new FormatException("Not a hex number: " + hex);
                }
                bytes[i] = (byte)((high << 4) | low);
            }
            return Encoding.UTF8.GetString(bytes)[0];
        }

        /// <summary>
        /// Decodes the "=XX" escapes of one line as UTF-8 bytes, back-to-back escapes together so
        /// that multi-byte characters come out whole; everything else is kept as it is.
        /// </summary>
        public static string DecodeUtf8Line(string line)
        {
            if (line == null)
            {
                throw new ArgumentNullException("line");
            }
            StringBuilder result = new StringBuilder(line.Length);
            List<byte> pending = new List<byte>();
            int i = 0;
            while (i < line.Length)
            {
                int high = i + 2 < line.Length ? HexValue(line[i + 1]) : -1;
                int low = i + 2 < line.Length ? HexValue(line[i + 2]) : -1;
                if (line[i] == '=' && high >= 0 && low >= 0)
                {
                    pending.Add((byte)((high << 4) | low));
                    i += 3;
                    continue;
                }
                Flush(pending, result);
                result.Append(line[i]);
                i++;
            }
            Flush(pending, result);
            return result.ToString();
        }

        /// <summary>
        /// Decodes quoted-printable text (soft line breaks joined, escapes decoded) and reads the
        /// bytes as UTF-8, dropping a leading byte-order mark.
        /// </summary>
        public static string Decode(string encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException("encoded");
            }
            byte[] input = Encoding.UTF8.GetBytes(encoded);
            MimeKit.Encodings.QuotedPrintableDecoder decoder = new MimeKit.Encodings.QuotedPrintableDecoder();
            byte[] output = new byte[decoder.EstimateOutputLength(input.Length)];
            int length = decoder.Decode(input, 0, input.Length, output);
            string text = Encoding.UTF8.GetString(output, 0, length);
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        private static void Flush(List<byte> pending, StringBuilder result)
        {
            if (pending.Count > 0)
            {
                result.Append(Encoding.UTF8.GetString(pending.ToArray()));
                pending.Clear();
            }
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }
            if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 10;
            }
            return -1;
        }
    }
}
