using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace Tests
{
    /// <summary>003_Demo's Form1 against the iButton, card swipe, buzzer and card reader stand-ins.</summary>
    public class DemoTests
    {
        Demo.Form1 f;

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
            Do("btRead", "");
            Assert.Equal("", Log());
            Exit();
        }

        [Fact]
        public void IButtonKeyAndSwipeAreShown()
        {
            Start();
            Devices.Write("HDQ1.in", "01 56 34 12 00 00 00 9C");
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
            Assert.Equal(UserKey() + "FF078069" + UserKey(), RfidTests.Block(7));
            Exit();
        }

        [Fact]
        public void PublishUserCardWritesMemberFlagAndMoney()
        {
            Start();
            UserCard();
            Assert.Equal("123456FFFFFFFFFF0000000000000000", RfidTests.Block(4));
            Assert.Equal("11223344556677880000000000000000", RfidTests.Block(5));
            Assert.Equal("00000000FFFFFFFF0000000006F906F9", RfidTests.Block(6));
            Exit();
        }

        [Fact]
        public void ReadCardShowsNumberMemberAndMoney()
        {
            Start();
            UserCard();
            Do("ReadCard", "Money: 0\r\n");
            Assert.Contains("Card No.A1B2C3D4\r\nstart read...\r\nMem Card: 185286255255255255255000", Log());
            Exit();
        }

        [Fact]
        public void WriteCardThenReadCardShowsTheNewMoney()
        {
            Start();
            UserCard();
            Do("ReadCard", "Money: 0\r\n");
            Do("WriteCard", "WriteCard Ok...");
            Assert.Equal("11223344556677880100000000000000", RfidTests.Block(5));   // Opsn counted up
            Do("btRead", "");
            Do("ReadCard", "Money: 1000\r\n");
            Exit();
        }

        [Fact]
        public void ReadCardFailsForAnotherTerminalsCard()
        {
            Start();
            UserCard();
            string[] card = File.ReadAllLines(Devices.PathOf("RID1.card"));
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
            Assert.Equal("6E0000000000FF0780696E0000000000", RfidTests.Block(11));
            Do("PublishManaCard", "PublishManaCard ok!");
            Assert.Equal("999123456FFFFFFF0000000000000000", RfidTests.Block(8));
            Do("ReadManaCard", "read man card ok...");
            Devices.Field<TextBox>(f, "tbManaPass").Text = "111";
            Do("ReadManaCard", "Fail re:2");
            Exit();
        }

        [Fact]
        public void EndThreadStopsAWaitingJob()
        {
            Start();
            File.Delete(Devices.PathOf("RID1.card"));
            Devices.Click(f, "ReadCard");
            var worker = Devices.Field<System.Threading.Thread>(f, "sThread");
            Devices.Click(f, "EndThread");
            Devices.WaitFor(() => !worker.IsAlive);
            Assert.Null(Devices.Field<System.Threading.Thread>(f, "sThread"));
            Exit();
        }

        [Fact]
        public void CloseDeviceEndsTheJobAndOpenDeviceOpensAgain()
        {
            Start();
            Do("Closeport", "Thank you!");
            Do("ReadCard", "exit thread!");
            Do("Openport", "Open RFID Card Device OK!\r\n");
            Do("Openport", "RFID Card Device already open...");
            Exit();
        }

        [Fact]
        public void TheReaderLogRecordsEachFrame()
        {
            Start();
            Do("SetCommPass", "Set_compsw ok");
            Exit();
            string file = Directory.GetFiles(".").Concat(Directory.Exists("/RfidLog") ? Directory.GetFiles("/RfidLog") : new string[0])
                .Where(p => p.Contains("RfidLog") && p.EndsWith(".log")).OrderBy(File.GetLastWriteTime).Last();
            Assert.Contains("send:CMD:B0 08 00 00 00 00 00 00 00 00 \n", File.ReadAllText(file));
        }
    }
}
