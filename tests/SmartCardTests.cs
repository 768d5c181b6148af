/*
 * Tests SmartCard against a simulated slot where writing SAM1.atr inserts a card with that ATR and
 * deleting it removes the card. Open resets the devices, opens the buzzer, shows a debug TextBox
 * and opens slot 1; Dispose, which xUnit calls after each test, closes the card and then the
 * buzzer. Tests wait for debug text, compare the bytes the buzzer received, and check the log's
 * SETPARAMETER and MATCHREADER lines.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using QUANOTRA;
using Xunit;

namespace Tests
{
    /// <summary>QUANOTRA.SmartCard against the smart-card slot stand-in (SAM1:).</summary>
    public class SmartCardTests : System.IDisposable
    {
        /// <summary>
        /// Expected buzzer output for a good card, a read error and a removal, compared byte for
        /// byte with BUZ1.
        /// </summary>
        static readonly byte[] SoundOK = { 1, 0, 0x48, 0x0D, 100, 0, 40, 0 };
        static readonly byte[] SoundBad = { 3, 0, 0xB8, 0x0B, 80, 0, 40, 0 };
        static readonly byte[] SoundReady = { 2, 0, 0xDC, 0x05, 60, 0, 40, 0, 1, 0, 0xC4, 0x09, 200, 0, 40, 0 };

        TextBox debug = new TextBox { Multiline = true };
        SmartCard sc;

        void Open()
        {
            Devices.Fresh();
            Buzzer.Open();
            var f = new Form();
            f.Controls.Add(debug);
            f.Show();
            sc = new SmartCard(1);
            sc.SetDebugTextBox(debug);
            Assert.True(sc.Open());
        }

        void Insert(string atr, string seen)
        {
            Devices.Write("SAM1.atr", atr);
            // Returns once the given text is in the debug box, which the driver fills as it
            // handles the card.
            Devices.WaitFor(() => debug.Text.Contains(seen));
        }

        public void Dispose()
        {
            sc.Close();
            Buzzer.Close();
        }

        [Fact]
        public void AnInsertedCardIsResetChallengedAndSelectedThenRemoved()
        {
            Open();
            Insert("3B 02 14 50", "Select File (3F00) : 90 00 \r\n");
            Assert.Matches("^Smart Card Insert!\r\nATR CODE : 3B 02 14 50 \r\nChallenge : ([0-9A-F]{2} ){8}90 00 \r\nSelect File", debug.Text);
            // The sound can come after the text, so the test waits for its 8 bytes.
            Devices.WaitFor(() => Devices.Out("BUZ1").Length == 8);
            Assert.Equal(SoundOK, Devices.Out("BUZ1"));
            Assert.DoesNotContain(Devices.Log(), l => l.Contains("MATCHREADER"));     // no TD1: the default rate
            Assert.Contains("SAM1 SETPARAMETER n=0 t=0 cwt=11520 bwt=11520 fi=372 di=1", Devices.Log());

            File.Delete(Devices.PathOf("SAM1.atr"));
            Devices.WaitFor(() => debug.Text.EndsWith("Smart Card Remove!\r\n"));
            // 24 bytes are the 8 of SoundOK already sent plus the 16 of SoundReady.
            Devices.WaitFor(() => Devices.Out("BUZ1").Length == 24);
            Assert.Equal(SoundOK.Concat(SoundReady), Devices.Out("BUZ1"));
        }

        [Fact]
        public void AFasterRateInTA1IsAskedForByPts()
        {
            Open();
            Insert("3B 90 13 00", "Select File (3F00)");
            // With TA1 present the driver negotiates by PTS, so the reader is matched to fi 372
            // and di 4 before the parameters are set.
            Assert.Contains("PTS Request Success, now baudrate is 38400\r\n", debug.Text);
            Assert.Contains("SAM1 MATCHREADER 372 4", Devices.Log());
            Assert.Contains("SAM1 SETPARAMETER n=0 t=0 cwt=11520 bwt=11520 fi=372 di=4", Devices.Log());
        }

        [Theory]
        [InlineData("3B 81 01 80 00")]      // offers only T=1
        [InlineData("3B 81 01 80 55")]      // wrong TCK
        public void AnUnusableCardIsAReadError(string atr)
        {
            Open();
            Insert(atr, "Smart Card Read Error!\r\n");
            Assert.DoesNotContain("Challenge", debug.Text);
            Devices.WaitFor(() => Devices.Out("BUZ1").Length == 8);
            Assert.Equal(SoundBad, Devices.Out("BUZ1"));
        }

        [Fact]
        public void CommandsToAnInsertedCard()
        {
            Open();
            // SAM1.ef5 holds the file read through short file identifier 5.
            File.WriteAllText(Devices.PathOf("SAM1.ef5"), "01 02 03 04 05");
            Insert("3B 02 14 50", "Select File (3F00)");
            byte[] resp = new byte[300];
            // Eight challenge bytes plus two status bytes give 10.
            Assert.Equal(10, sc.sc_GetChallenge8());
            Assert.Equal(2, sc.sc_SelectFile(new byte[] { 0x2F, 0x00 }, resp));
            Assert.Equal(new byte[] { 0x6A, 0x82 }, resp.Take(2));
            // Offset 1 and length 4 take 02 03 04 05 from the file, plus 90 00, so six bytes.
            Assert.Equal(6, sc.sc_ReadBinary_SFI(5, 1, 4, resp));
            Assert.Equal(new byte[] { 2, 3, 4, 5, 0x90, 0x00 }, resp.Take(6));
            // No SAM1.ef6 exists, so only the two status bytes come back.
            Assert.Equal(2, sc.sc_ReadBinary_SFI(6, 0, 4, resp));
            Assert.Equal(new byte[] { 0x6A, 0x82 }, resp.Take(2));
            Assert.Equal(2, sc.sc_ApduCommand(0x00, 0xCA, 0, 0, -1, null, 2, resp));
            Assert.Equal(new byte[] { 0x6D, 0x00 }, resp.Take(2));
            Assert.Equal(2, sc.sc_ApduCommand(0x00, 0xA4, 0, 0, 2, new byte[] { 0x3F, 0x00 }, 0, resp));   // case 4: Le is not sent
            Assert.Equal(new byte[] { 0x90, 0x00 }, resp.Take(2));
            Assert.Equal(10, sc.sc_GetChallenge8());
            Assert.Equal(SmartCard.RetCode.OK, sc.sc_TestCardReady());
            uint status = 0;
            Assert.True(sc.Cmd(SmartCard.Command.GETSTATUS, ref status));
            Assert.Equal(0x80000000u, status);

            File.Delete(Devices.PathOf("SAM1.atr"));
            Devices.WaitFor(() => debug.Text.Contains("Remove"));
            Assert.Equal(SmartCard.RetCode.CARDREMOVED, sc.sc_TestCardReady());
            Assert.Equal(0, sc.sc_GetChallenge8());
        }

        [Fact]
        public void CloseEndsTheMonitor()
        {
            Open();
            // Reads the private thrd field to see that thread end after Close.
            var monitor = Devices.Field<Thread>(sc, "thrd");
            Assert.True(monitor.IsAlive);
            Dispose();
            Devices.WaitFor(() => !monitor.IsAlive);
        }
    }
}
