/*
 * Checks CovTool against fixed byte patterns: little-endian integers, hex and text strings, the
 * value-block layout with its address check, the prefix string compare, and how SoundCmd packs
 * tone groups into playbuf.
 */
using System;
using QUANOTRA;
using Xunit;


namespace Tests
{
    public class CovToolTests
    {
        [Fact]
        public void IntsAreLittleEndianBothWays()
        {
            byte[] b = new byte[8];
            // -2 written at offset 1 fills bytes 1 to 4 with FE FF FF FF, low byte first, and
            // leaves the other bytes zero.
            CovTool.IntToByte(-2, b, 1);
            Assert.Equal(new byte[] { 0, 0xFE, 0xFF, 0xFF, 0xFF, 0, 0, 0 }, b);
            Assert.Equal(-2, CovTool.toInt(b, 1));
            // This overwrites byte 4, so the bytes 01 00 00 80 read back as 0x80000001u unsigned
            // and as int.MinValue + 1 through toInt.
            CovTool.UIntToByte(0x80000001u, b, 4);
            Assert.Equal(0x80000001u, CovTool.toUInt(b, 4));
            Assert.Equal(int.MinValue + 1, CovTool.toInt(b, 4));
            CovTool.UInt16ToByte(0x1234, b, 0);
            Assert.Equal(new byte[] { 0x34, 0x12 }, new[] { b[0], b[1] });
        }

        [Fact]
        public void HexStringsConvertAndRejectBadInput()
        {
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, CovTool.HexStringToByte(" 0aFf10 "));
            // Two bytes from offset 1, in upper case, with no separators.
            Assert.Equal("0AFF", CovTool.HexString(new byte[] { 1, 0x0A, 0xFF }, 1, 2));
            Assert.Equal("T: 01 FE \r\n", CovTool.RespString("T: ", new byte[] { 1, 0xFE, 3 }, 2));
            // Empty, odd-length and non-hex input each give null, not a partial array.
            Assert.Null(CovTool.HexStringToByte(""));
            Assert.Null(CovTool.HexStringToByte("ABC"));
            Assert.Null(CovTool.HexStringToByte("0G"));
        }

        [Fact]
        public void StringsDropControlBytes()
        {
            byte[] b = { 0x41, 0x0D, 0x42, 0x1F, 0x43 };
            Assert.Equal("ABC", CovTool.toString(b, 0, 5));
            Assert.Equal("t:BC", CovTool.toString("t:", b, 2, 3));
            Assert.Null(CovTool.Str2Byte(""));
            // Each character keeps only its low byte, so U+0161 becomes 0x61.
            Assert.Equal(new byte[] { 0x61, 0x34 }, CovTool.Str2Byte("\u0161\u0034"));
        }

        [Fact]
        public void ValueBlockRoundTripsAndRejectsBadBlocks()
        {
            // Sector 2, block 1 gives the address 2 * 4 + 1 = 9, stored at byte 12 with its
            // complement 0xF6 at byte 13.
            byte[] b = CovTool.MakeValue(2, 1, -100);
            Assert.Equal(9, b[12]);
            Assert.Equal(0xF6, b[13]);
            int v = 0;
            Assert.True(CovTool.GetValue(2, 1, ref v, b));
            Assert.Equal(-100, v);

            v = 7;
            Assert.False(CovTool.GetValue(2, 2, ref v, b));       // another address
            b[4] ^= 1;                                           // the inverted copy no longer agrees
            Assert.False(CovTool.GetValue(2, 1, ref v, b));
            Assert.Equal(7, v);
        }

        [Fact]
        public void StringCompareIsPrefixMatch()
        {
            Assert.True(CovTool.StringCompare("PAYMENT", "PAY"));
            Assert.False(CovTool.StringCompare("PAY", "PAYMENT"));
            Assert.False(CovTool.StringCompare("PAYMENT", "pay"));
        }

        [Fact]
        public void SoundCmdMakesEightBytesPerGroupAndNothingForAShortGroup()
        {
            SoundCmd.Make(new ushort[] { 2, 1600, 60, 40, 1, 2400, 200, 40, 9 });
            // The group {2, 1600, 60, 40} packs as 02 00, 40 06, 3C 00, 28 00; the trailing 9
            // starts no full group of four and is dropped.
            Assert.Equal(new byte[] { 2, 0, 0x40, 0x06, 60, 0, 40, 0, 1, 0, 0x60, 0x09, 200, 0, 40, 0 }, SoundCmd.playbuf);
            SoundCmd.Make(new ushort[] { 1, 2, 3 });
            Assert.Empty(SoundCmd.playbuf);
        }
    }
}
