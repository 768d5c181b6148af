/*
 * Converts between byte buffers and hex or text strings, reads and writes 32-bit integers
 * least-significant byte first, and builds and checks 16-byte value blocks. A value written by
 * IntToByte reads back unchanged through toInt. GetValue accepts only a block laid out exactly as
 * MakeValue writes it for the same sector and block.
 */
using System;

namespace QUANOTRA
{
    public static class CovTool
    {
        public static string HexString(byte[] buf, int index, int len)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();

            for (int i = 0; i < len; i++)
            {
                // Two uppercase hex digits per byte with no separator, so bytes 0A FF give "0AFF";
                // index+len must stay inside buf.
                s.Append(buf[index + i].ToString("X2"));
            }
            return s.ToString();
        }

        public static string RespString(string title, byte[] buf, int len)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder(title);

            for (int i = 0; i < len; i++)
            {
                // Every byte, the last included, is followed by a space, and the line ends with
                // CRLF after the title prefix.
                s.Append(buf[i].ToString("X2") + " ");
            }
            return s.ToString() + "\r\n";
        }

        public static int toInt(byte[] buf, int index)
        {
            int l = 0;

            for (int i = 0; i < 4; i++)
            {
                // Walks from buf[index+3] down to buf[index], shifting earlier bytes up, so the
                // byte at index ends lowest: bytes 01 02 03 04 give 0x04030201.
                l <<= 8;
                l |= buf[index + 3 - i];
            }
            return l;
        }

        public static uint toUInt(byte[] buf, int index)
        {
            uint l = 0;

            for (int i = 0; i < 4; i++)
            {
                // Same read as toInt but unsigned, so a top byte of 0x80 or more gives a large
                // positive value, not a negative one.
                l <<= 8;
                l |= buf[index + 3 - i];
            }
            return l;
        }

        public static void IntToByte(int val, byte[] buf, int idx)
        {
            for (int i = 0; i < 4; i++)
            {
                // Low byte first; for a negative int the arithmetic shift fills with ones, so -2
                // gives FE FF FF FF.
                buf[idx + i] = (byte)val;
                val >>= 8;
            }
        }

        public static void UIntToByte(uint val, byte[] buf, int idx)
        {
            for (int i = 0; i < 4; i++)
            {
                buf[idx + i] = (byte)val;
                val >>= 8;
            }
        }

        public static void UInt16ToByte(UInt16 val, byte[] buf, int idx)
        {
            buf[idx] = (byte)val;
            buf[idx + 1] = (byte)(val >> 8);
        }

        public static string toString(byte[] buf, int index, int len)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();

            for (int i = 0; i < len; i++)
            {
                byte c= buf[index + i];

                // Bytes below 0x20 are dropped, not replaced; any other byte becomes the char with
                // the same code, so 41 0D 42 gives "AB".
                if (c >= 0x20) s.Append((char)c);
            }
            return s.ToString();
        }

        public static string toString(string title, byte[] buf, int index, int len)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder(title);

            for (int i = 0; i < len; i++)
            {
                byte c = buf[index + i];

                if (c >= 0x20) s.Append((char)c);
            }
            return s.ToString();
        }

        static private byte Hex(char c)
        {
            // Only uppercase digits match; HexStringToByte uppercases its input first, so
            // lowercase still works there.
            if (c >= '0' && c <= '9') return (byte)(c - '0');
            if (c >= 'A' && c <= 'F') return (byte)(c - 'A' + 10);
            // HexStringToByte catches this and returns null.
            throw new System.Exception();
        }

        static private byte Hex2Byte(char h, char l)
        {
            return (byte)((Hex(h) << 4) | (Hex(l)));
        }

        public static byte[] HexStringToByte(string s)
        {
            s = s.Trim().ToUpper();
            int i, j, len = s.Length;

            // Trimming runs first, so " 0a1B " yields 0A 1B; odd or empty input gives null, and
            // the even length keeps s[i + 1] in range.
            if (len == 0 || ((len & 1) != 0)) return null;

            byte[] v = new byte[len / 2];

            i = 0;j = 0;
            while (i < len)
            {
                try
                {
                    v[j] = Hex2Byte(s[i], s[i + 1]);
                }
                catch
                {
                    // One bad character, an inner space included, discards the whole result, even
                    // bytes already converted.
                    return null;
                }
                i += 2; j++;
            }
            return v;
        }

        public static byte[] Str2Byte(string s)
        {
            byte[] buf = null;
            if (s.Length > 0)
            {
                buf = new byte[s.Length];
                for (int i = 0; i < s.Length; i++)
                {
                    // Only the low 8 bits of each char are kept; an empty string returns null, not
                    // an empty array.
                    buf[i] = (byte)s[i];
                }
            }
            return buf;
        }

        /// <summary>
        /// MakeValue
        /// </summary>
        /// <param name="Sector">Sector</param>
        /// <param name="Block">Block</param>
        /// <param name="Value">Value</param>
        public static byte[] MakeValue(byte Sector, byte Block, int Value)
        {
            // Layout: bytes 0-3 value, 4-7 its complement, 8-11 value again, then address,
            // complemented address, address, complemented address; sector 1 block 2 gives address
            // 6, so bytes 12-15 are 06 F9 06 F9.
            byte Addr = BlockAddr(Sector, Block);

            byte[] buf = new byte[16];

            IntToByte(Value, buf, 0);
            IntToByte(~Value, buf, 4);
            IntToByte(Value, buf, 8);
            buf[12] = buf[14] = Addr;
            buf[13] = buf[15] = (byte)~Addr;
            return buf;
        }

        public static byte BlockAddr(byte Sector, byte Block)
        {
            // Four blocks per sector: sector 2, block 1 gives 9; the byte cast wraps, so sector 64
            // block 0 gives 0.
            return (byte)((Sector << 2) + Block);
        }

        public static bool GetValue(byte Sector, byte Block, ref int Value, byte[] buf)
        {
            byte Addr = BlockAddr(Sector, Block);
            if (Addr != buf[12] || Addr != buf[14]) return false;
            Addr = (byte)~Addr;
            if (Addr != buf[13] || Addr != buf[15]) return false;
 
            int v1 = CovTool.toInt(buf, 0);
            // The second copy is stored complemented, so it is inverted back before the three are
            // compared.
            int v2 = ~CovTool.toInt(buf, 4);
            int v3 = CovTool.toInt(buf, 8);
            if (v1 == v2 && v1 == v3)
            {
                // Value is written only on success; on a false return the caller's variable keeps
                // its old content.
                Value = v1;
                return true;
            }
            return false;
        }

        public static bool StringCompare(string s, string d)
        {
            int l2 = d.Length;
            if (s.Length < l2) return false;

            // True when s begins with d, and for an empty d; a shorter s returns false before
            // Substring could throw.
            return s.Substring(0, l2).CompareTo(d) == 0;
        }
    }
}
