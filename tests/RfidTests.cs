/*
 * Runs RFIDDriver jobs against a simulated reader whose card is a text file, RID1.card, of 64 hex
 * lines, one per block. Reader resets the devices, writes a card, opens the driver with a log
 * TextBox on a shown form, and selects Key A and sector 1 block 0; Run starts one job and waits
 * for the thread's end message. Tests check the driver's results and properties and compare the
 * card file's lines, where a block's line is the sector times four plus the block within it.
 * Deleting the file takes the card away and writing one presents a new card.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QUANOTRA;
using QUANOTRA.RFID;
using Xunit;

namespace Tests
{
    /// <summary>QUANOTRA.RFID.RFIDDriver's jobs against the card reader stand-in (RID1:).</summary>
    public class RfidTests
    {
        public const string Trailer = "FFFFFFFFFFFFFF078069FFFFFFFFFFFF";

        /// <summary>A Mifare 1K image: the serial in block 0, transport keys, block 4 the value 100.</summary>
        public static string Card(string serial)
        {
            // Sixteen sectors of four blocks: every block with b % 4 == 3 gets the trailer and the
            // rest 32 zero digits, before blocks 0 and 4 are overwritten.
            var lines = new string[64];
            for (int b = 0; b < 64; b++)
                lines[b] = b % 4 == 3 ? Trailer : new string('0', 32);
            lines[0] = serial + "880804006263646566676869";
            // Block 4 is sector 1 block 0, the block Reader selects, so value jobs start at 100.
            lines[4] = CovTool.HexString(CovTool.MakeValue(1, 0, 100), 0, 16);
            return string.Join("\n", lines) + "\n";
        }

        public static string Block(int b)
        {
            // Re-reads the file on each call, so it shows what the reader last wrote; b is the
            // absolute block, 0 to 63.
            return File.ReadAllLines(Devices.PathOf("RID1.card"))[b];
        }

        /// <summary>
        /// xUnit builds a new RfidTests for each test, so each test gets its own log box.
        /// </summary>
        TextBox log = new TextBox { Multiline = true };

        RFIDDriver Reader(string serial = "11223344")
        {
            Devices.Fresh();
            if (serial != null)
                Devices.Write("RID1.card", Card(serial));
            var f = new Form();
            f.Controls.Add(log);
            f.Show();
            var r = new RFIDDriver(log);
            Assert.True(r.Open());
            r.SelectKey(RFIDDriver.KeyType.KeyA, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            r.SelectPos(1, 0);
            return r;
        }

        void Run(RFIDDriver r, RFIDDriver.JobMode job)
        {
            // Clearing first keeps the wait from matching an earlier job's end line.
            log.Text = "";
            r.DoJob(RFIDDriver.JobStatus.Start, job);
            Devices.WaitFor(() => log.Text.Contains("RFID Thread End"));
        }

        [Fact]
        public void GetCardNoShowsTheCardAndItsLeaving()
        {
            var r = Reader();
            r.DoJob(RFIDDriver.JobStatus.Start, RFIDDriver.JobMode.GetCardNo);
            Devices.WaitFor(() => log.Text.Contains("Card No :11223344"));
            Assert.Contains("Found S50 Card!\r\nCard No :11223344", log.Text);
            File.Delete(Devices.PathOf("RID1.card"));
            Devices.WaitFor(() => log.Text.Contains("RFID Card Leave!\r\nRFID Thread End"));
            r.Close();
        }

        [Fact]
        public void ReadBlockInValueAndDataMode()
        {
            var r = Reader();
            int done = 0;
            r.OnReadDone += (s, e) => done++;
            Run(r, RFIDDriver.JobMode.ReadBlock);
            Assert.Equal(100, r.NewValue);
            Assert.Equal(1, done);

            // Sector 1 block 1 is block 5, all zeros, so in the default value mode the read is
            // refused as not a value block.
            r.SelectPos(1, 1);
            Run(r, RFIDDriver.JobMode.ReadBlock);
            Assert.Equal(RFIDDriver.CardResult.ValueBlockBad, r.Result);
            Assert.Contains("This Block is not Value Block", log.Text);

            r.SetBlockReadMode(RFIDDriver.BlockReadMode.Data);
            // In data mode the raw 16 bytes come back: block 1 is zeros, and sector 1 block 3,
            // block 7, is the trailer.
            r.SelectPos(0, 1);
            Run(r, RFIDDriver.JobMode.ReadBlock);
            Assert.Equal(new byte[16], r.GetRead());
            r.SelectPos(1, 3);
            Run(r, RFIDDriver.JobMode.ReadBlock);
            Assert.Equal(Trailer, r.GetHexData());
            r.Close();
        }

        [Fact]
        public void WriteBlockStoresTheData()
        {
            var r = Reader();
            byte[] data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // Only a 16-byte buffer is accepted; the 15-byte one returns false.
            Assert.False(r.PutWriteData(new byte[15]));
            Assert.True(r.PutWriteData(data));
            r.SelectPos(1, 2);
            Run(r, RFIDDriver.JobMode.WriteBlock);
            Assert.Contains("Card Write OK!", log.Text);
            // SelectPos(1, 2) is 1 × 4 + 2 = block 6.
            Assert.Equal(CovTool.HexString(data, 0, 16), Block(6));
            r.Close();
        }

        [Fact]
        public void IncAndDecValueChangeTheValueBlock()
        {
            var r = Reader();
            r.PutValue(5);
            Run(r, RFIDDriver.JobMode.IncValue);
            // 100 + 5 = 105, then 105 − 30 = 75; OldValue keeps the value from before each job.
            Assert.Equal(new[] { 100, 105 }, new[] { r.OldValue, r.NewValue });
            Assert.Equal(CovTool.HexString(CovTool.MakeValue(1, 0, 105), 0, 16), Block(4));

            r.PutValue(30);
            Run(r, RFIDDriver.JobMode.DecValue);
            Assert.Equal(new[] { 105, 75 }, new[] { r.OldValue, r.NewValue });
            Assert.Equal(CovTool.HexString(CovTool.MakeValue(1, 0, 75), 0, 16), Block(4));

            r.SelectPos(1, 1);                 // not a value block: the card refuses, the job times out
            r.MaxOperationTime = 300;
            Run(r, RFIDDriver.JobMode.IncValue);
            Assert.Equal(RFIDDriver.CardResult.TimeOut, r.Result);
            // Block 5 is unchanged after the timed-out increment.
            Assert.Equal(new string('0', 32), Block(5));
            r.Close();
        }

        [Fact]
        public void AccessModeWritesTheKeysAndAccessBits()
        {
            var r = Reader();
            r.SetAccessBlockKey(new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 }, 3, false);
            Run(r, RFIDDriver.JobMode.AccessMode);
            // Block 7, sector 1's trailer, now holds the new Key A, then the access bytes for mode
            // 3, then the new Key B.
            Assert.Equal("0102030405066E178969A0A1A2A3A4A5", Block(7));

            r.SelectKey(RFIDDriver.KeyType.KeyA, new byte[] { 1, 2, 3, 4, 5, 6 });  // a write job next goes to block 4 again
            r.PutWriteData(Enumerable.Repeat((byte)0x44, 16).ToArray());
            Run(r, RFIDDriver.JobMode.WriteBlock);
            Assert.Equal(new string('4', 32), Block(4));
            Assert.Equal("0102030405066E178969A0A1A2A3A4A5", Block(7));
            r.Close();
        }

        [Fact]
        public void AWrongKeyKeepsTryingUntilTimeOut()
        {
            var r = Reader();
            r.SelectKey(RFIDDriver.KeyType.KeyB, new byte[6]);
            r.MaxOperationTime = 500;
            DateTime t0 = DateTime.Now;
            Run(r, RFIDDriver.JobMode.ReadBlock);
            // With a key the card refuses, the job retries instead of failing at once, so it lasts
            // at least MaxOperationTime.
            Assert.True(DateTime.Now - t0 >= TimeSpan.FromMilliseconds(500));
            Assert.Equal(RFIDDriver.CardResult.TimeOut, r.Result);
            Assert.Contains("Card access time out!", log.Text);

            r.SelectKey(RFIDDriver.KeyType.KeyA, r.InitKey);   // the right key: the next job reports OK
            Run(r, RFIDDriver.JobMode.ReadBlock);
            Assert.Equal(100, r.NewValue);
            Assert.Equal(RFIDDriver.CardResult.OK, r.Result);
            r.Close();
        }

        [Fact]
        public void GetInfoAndLoopModeServeASecondCard()
        {
            // No card file is written, so GetInfo has only the reader to answer.
            var r = Reader(null);
            int serial = 0;
            string code = null, version = null;
            Assert.True(r.GetInfo(ref serial, ref code, ref version));
            Assert.Equal(new object[] { 1, "5152443031", "Ver:1.0" }, new object[] { serial, code, version });

            // In loop mode the GetCardNo job keeps running after a card leaves and reads the next
            // one, until Close aborts it.
            r.SetLoopMode(true);
            r.DoJob(RFIDDriver.JobStatus.Start, RFIDDriver.JobMode.GetCardNo);
            Devices.Write("RID1.card", Card("11223344"));
            Devices.WaitFor(() => log.Text.Contains("Card No :11223344"));
            File.Delete(Devices.PathOf("RID1.card"));
            Devices.WaitFor(() => log.Text.Contains("RFID Card Leave!"));
            Devices.Write("RID1.card", Card("55667788"));
            Devices.WaitFor(() => log.Text.Contains("Card No :55667788"));
            r.Close();
            Assert.Contains("RFID.Abort()", log.Text);

            log.Text = "";                        // an increment in loop mode: every card gets it
            Assert.True(r.Open());
            r.PutValue(5);
            r.DoJob(RFIDDriver.JobStatus.Start, RFIDDriver.JobMode.IncValue);
            Devices.WaitFor(() => log.Text.Contains("Transfer Value is from 100 to 105"));
            File.Delete(Devices.PathOf("RID1.card"));
            Devices.WaitFor(() => log.Text.Contains("RFID Card Leave!"));
            Devices.Write("RID1.card", Card("99AABBCC"));
            // Splitting on the message gives three parts once it appears twice, once for the first
            // card and once for 99AABBCC.
            Devices.WaitFor(() => log.Text.Split(new[] { "from 100 to 105" }, StringSplitOptions.None).Length == 3);
            r.Close();
        }
    }
}
