/*
 * Drives Demo.Form1 as a user would: Start opens the form with a card of serial A1B2C3D4 in
 * RID1.card, Do clicks a button by name and waits until tbLog contains the expected text, and the
 * tests then check the log, the reader log or single card blocks through RfidTests.Block. Block
 * numbers follow the sector * 4 + block addressing of RfidUpperc, so blocks 4 to 7 belong to the
 * user sector and 8 to 11 to the manager sector. The helpers share the form in f, so Start must
 * come first.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace Tests
{
    /// <summary>Demo's Form1 against the iButton, card swipe, buzzer and card reader stand-ins.</summary>
    public class DemoTests
    {
        Demo.Form1 f;

        /// <summary>
        /// The RFID line is the last of the four open messages, so waiting for it means every
        /// device has reported before a test clicks anything.
        /// </summary>
        Demo.Form1 Start()
        {
            Devices.Fresh();
            Devices.Write("RID1.card", RfidTests.Card("A1B2C3D4"));
            f = new Demo.Form1();
            f.Show();
            Seen("Open RFID Card Device OK!");
            return f;
        }

        string Log()
        {
            return Devices.Field<TextBox>(f, "tbLog").Text;
        }

        void Seen(string text)
        {
            // Any log contains an empty text, so Seen("") returns at once; after btClearLog the
            // following assert is what checks that the log is empty.
            Devices.WaitFor(() => Log().Contains(text));
        }

        void Do(string button, string answer)
        {
            Devices.Click(f, button);
            Seen(answer);
        }

        void Exit()
        {
            Devices.Click(f, "btExit");
            Assert.True(f.IsDisposed);
        }

        /// <summary>The user card's sector key: DES of 0000 + serial under the all-zero password.</summary>
        static string UserKey()
        {
            var des = new DesEngine();
            des.Init(true, new KeyParameter(new byte[8]));
            byte[] b = { 0, 0, 0, 0, 0xA1, 0xB2, 0xC3, 0xD4 };
            des.ProcessBlock(b, 0, b, 0);
            // A sector key is six bytes, so only the first six of the eight cipher bytes are kept.
            return QUANOTRA.CovTool.HexString(b, 0, 6);
        }

        void UserCard()
        {
            Do("InitUserCard", "Initialize User Card ok!");
            Do("PublishUserCard", "Publish User Card ok!");
        }

        [Fact]
        public void StartOpensTheDevicesAndExitCloses()
        {
            Start();
            Assert.Equal("Open iButton Device OK!\r\nOpen Mag Card Device OK!\r\nOpen Buzzer Driver OK!\r\nOpen RFID Card Device OK!\r\n", Log());
            Do("btClearLog", "");
            Assert.Equal("", Log());
            Exit();
        }

        [Fact]
        public void IButtonKeyAndSwipeAreShown()
        {
            Start();
            Devices.Write("HDQ1.in", "01 56 34 12 00 00 00 9C");         // a wrong CRC: no key read
            Devices.Pump(300);
            Assert.DoesNotContain("FAMILY CODE", Log());
            Devices.Write("HDQ1.in", "01 56 34 12 00 00 00 05");
            Seen("FAMILY CODE:1\r\nSerial Number:000000001193046\r\n");
            File.Delete(Devices.PathOf("HDQ1.in"));
            Seen("iButton disconnect...!");
            Devices.Put("MAG1.in", "\n;4000123412341234=2512?\n\n");
            Seen("Mag Track2:;4000123412341234=2512?");
            Exit();
        }

        [Fact]
        public void SetCommPassSendsThePassword()
        {
            Start();
            Do("SetCommPass", "Set_compsw ok");
            Assert.Contains("RID1 PASSWORD 0000000000000000", Devices.Log());
            Exit();
        }

        [Fact]
        public void InitUserCardSetsTheDesKey()
        {
            Start();
            Do("InitUserCard", "Initialize User Card ok!");
            // Block 7 is the trailer of sector 1, with the new key at both ends and the access
            // bytes between, so the transport key no longer opens the sector.
            Assert.Equal(UserKey() + "FF078069" + UserKey(), RfidTests.Block(7));
            Exit();
        }

        [Fact]
        public void PublishUserCardWritesMemberFlagAndMoney()
        {
            Start();
            UserCard();                                                  // the member number typed in: 123456
            // Block 4 holds the typed digits as ASCII, zero-padded to 16 bytes; block 5 holds the
            // eight flag bytes with Opsn 0 after them; block 6 holds a value block of 0 at address
            // 6.
            Assert.Equal("31323334353600000000000000000000", RfidTests.Block(4));
            Assert.Equal("11223344556677880000000000000000", RfidTests.Block(5));
            Assert.Equal("00000000FFFFFFFF0000000006F906F9", RfidTests.Block(6));

            // The whole block is rewritten, so the digits 3 to 6 of the longer number do not
            // survive behind 77.
            Devices.Field<TextBox>(f, "tbPubMemno").Text = "77";        // a shorter one leaves no digits over
            Do("btClearLog", "");
            Do("PublishUserCard", "Publish User Card ok!");
            Assert.Equal("37370000000000000000000000000000", RfidTests.Block(4));
            Exit();
        }

        [Fact]
        public void ReadCardShowsNumberMemberAndMoney()
        {
            Start();
            UserCard();
            Do("ReadCard", "Money: 0\r\n");
            // The member bytes are shown in decimal, 49 to 54 for the digits 1 to 6, followed by
            // zeros.
            Assert.Contains("Card No.A1B2C3D4\r\nstart read...\r\nMem Card: 495051525354" + new string('0', 34) + "\r\n", Log());
            Exit();
        }

        [Fact]
        public void WriteCardThenReadCardShowsTheNewMoney()
        {
            Start();
            UserCard();
            Do("ReadCard", "Money: 0\r\n");
            // WriteCard acts only on the card that ReadCard read last; bytes 8 to 11 of the flag
            // block hold Opsn, which goes from 0 to 1, low byte first.
            Do("WriteCard", "WriteCard Ok...");
            Assert.Equal("11223344556677880100000000000000", RfidTests.Block(5));   // Opsn counted up
            Do("btClearLog", "");
            Do("ReadCard", "Money: 1000\r\n");
            Exit();
        }

        [Fact]
        public void ReadCardFailsForAnotherTerminalsCard()
        {
            Start();
            UserCard();
            string[] card = File.ReadAllLines(Devices.PathOf("RID1.card"));
            // Changing the first byte of block 5's line makes the card's flag differ from the
            // terminal's, so ReadCardAmountEcrflag returns WrongEcrflag, code 3.
            card[5] = "99" + card[5].Substring(2);
            Devices.Write("RID1.card", string.Join("\n", card));
            Do("ReadCard", "Read Card Fail...3");
            Exit();
        }

        [Fact]
        public void ManagerCardOpensOnlyWithItsPassword()
        {
            Start();
            Do("InitManaCard", "InitialManaCard ok!");
            // Block 11 is the trailer of sector 2, keyed with the first six bytes that ManaKey
            // builds from the password in tbManaPass.
            Assert.Equal("6E0000000000FF0780696E0000000000", RfidTests.Block(11));
            Do("PublishManaCard", "PublishManaCard ok!");
            Assert.Equal("999123456FFFFFFF0000000000000000", RfidTests.Block(8));
            Do("ReadManaCard", "read man card ok...");
            Devices.Field<TextBox>(f, "tbManaPass").Text = "111";
            // A wrong password fails authentication, and Open returns AuthFail, code 2.
            Do("ReadManaCard", "Fail re:2");
            Devices.Field<TextBox>(f, "tbManaPass").Text = "";
            Do("ReadManaCard", "ManaPass must be a number");
            Exit();
        }

        [Fact]
        public void EndThreadStopsAWaitingJob()
        {
            Start();
            // With no card file no card answers, so the ReadCard worker keeps waiting until
            // something ends it.
            File.Delete(Devices.PathOf("RID1.card"));
            Devices.Click(f, "ReadCard");
            var worker = Devices.Field<System.Threading.Thread>(f, "sThread");
            Devices.Click(f, "EndThread");
            Devices.WaitFor(() => !worker.IsAlive);
            Assert.Null(Devices.Field<System.Threading.Thread>(f, "sThread"));
            Exit();
        }

        [Fact]
        public void TheCloseBoxEndsTheCardJobAndClosesTheReader()
        {
            Start();
            File.Delete(Devices.PathOf("RID1.card"));
            Devices.Click(f, "ReadCard");
            var worker = Devices.Field<System.Threading.Thread>(f, "sThread");
            f.Close();
            Devices.WaitFor(() => !worker.IsAlive);
            // Closing the form both ends the worker and closes the port, so the reader reports
            // itself inactive.
            Assert.False(Devices.Field<Demo.RfidUpperc>(f, "rfidc").Active());
        }

        [Fact]
        public void CloseDeviceEndsTheJobAndOpenDeviceOpensAgain()
        {
            Start();
            Do("Closeport", "Thank you!");
            // With the port closed, a card job ends at once.
            Do("ReadCard", "exit thread!");
            Do("Openport", "Open RFID Card Device OK!\r\n");
            Do("Openport", "RFID Card Device already open...");
            Exit();
        }

        [Fact]
        public void RfidDriverEndsAtAWorkModeWithoutSteps()
        {
            Start();
            var drv = new Demo.RFIDDriver(f);
            drv.Start(Demo.RFIDDriver.WorkMode.DetectCard, Demo.RFIDDriver.WorkType.GetCardNo);
            // This mode and type have no steps, so the thread ends by itself and clears thdRFID,
            // and the log reports the work status as unknown.
            Devices.WaitFor(() => Devices.Field<System.Threading.Thread>(drv, "thdRFID") == null);
            Devices.Pump(100);
            Assert.EndsWith("RFID Card Device OK!\r\nUnknow Work Status : 2\r\n", Log());
            Exit();
        }

        [Fact]
        public void ReaderCommandsAnswerIntoTheCallersBuffers()
        {
            Devices.Fresh();
            Devices.Write("RID1.card", RfidTests.Card("A1B2C3D4"));
            var m = new Demo.RfidMiddlec();
            Assert.Equal(0, m.mopenport());
            byte[] info = new byte[10], snr = new byte[4];
            Assert.Equal(0, m.mifs_get_info(info));
            Assert.Equal("51524430310100000010", QUANOTRA.CovTool.HexString(info, 0, 10));
            // Request, anticollision and select come in the same order ReadCardNo uses, before any
            // sector is authenticated.
            Assert.Equal(0, m.mifs_request(1, new byte[2]));
            Assert.Equal(0, m.mifs_Cascanticoll(0x93, 0, snr));
            Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, snr);
            Assert.Equal(0, m.mifs_select(snr, new byte[1]));
            // Eight 0xFF bytes, the transport key RfidUpperc uses, open sector 1 of a fresh card.
            Assert.Equal(0, m.quanotra_psw_auth(0, 1, Enumerable.Repeat((byte)0xFF, 8).ToArray()));
            Assert.Equal(0, m.mifs_increment(4, 0x12345));               // the whole value, not its low 16 bits
            Assert.Equal(0, m.mifs_transfer(4));
            Assert.Equal(0, m.mifs_decrement(4, 5));
            Assert.Equal(0, m.mifs_transfer(4));
            m.mcloseport();
            // Block 4 starts at 100, so the result is 100 + 74565 - 5 = 74660 in the value-block
            // layout at address 4, sector 1 block 0.
            Assert.Equal(QUANOTRA.CovTool.HexString(QUANOTRA.CovTool.MakeValue(1, 0, 100 + 0x12345 - 5), 0, 16), RfidTests.Block(4));
        }

        [Fact]
        public void TheReaderLogRecordsEachFrame()
        {
            Start();
            Do("SetCommPass", "Set_compsw ok");
            Exit();
            // The log file is looked for in the working directory and in /RfidLog, and the newest
            // one whose path holds RfidLog is read.
            string file = Directory.GetFiles(".").Concat(Directory.Exists("/RfidLog") ? Directory.GetFiles("/RfidLog") : new string[0])
                .Where(p => p.Contains("RfidLog") && p.EndsWith(".log")).OrderBy(File.GetLastWriteTime).Last();
            Assert.Contains("send:CMD:B0 08 00 00 00 00 00 00 00 00 \n", File.ReadAllText(file));
        }
    }
}
