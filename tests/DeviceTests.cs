/*
 * Exercises the QUANOTRA device classes through device files and a shared log. Bytes a class
 * writes to a device are read back with Devices.Out, and commands it issues appear as lines of
 * Devices.Log. Events are driven by writing lines into the .in files and then waiting until the
 * handlers have counted them. The tests for classes with background readers also check that Close
 * or Stop ends their threads.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using QUANOTRA;
using Xunit;

namespace Tests
{
    /// <summary>The library's buzzer, card readers, power, caller ID, customer display, download, dial-up and debug jobs.</summary>
    public class DeviceTests
    {
        /// <summary>
        /// The eight bytes SoundCmd makes for {1, 3400, 100, 40}, each value low byte first, with
        /// 3400 as 48 0D.
        /// </summary>
        static readonly byte[] SoundOK = { 1, 0, 0x48, 0x0D, 100, 0, 40, 0 };
        /// <summary>
        /// The same two-group tune that CovToolTests packs.
        /// </summary>
        static readonly byte[] SoundReady = { 2, 0, 0x40, 0x06, 60, 0, 40, 0, 1, 0, 0x60, 0x09, 200, 0, 40, 0 };

        [Fact]
        public void BuzzerWritesEightBytesPerToneGroupOnlyOnceOpen()
        {
            Devices.None();
            Assert.False(Buzzer.Open());
            Devices.Fresh();
            Buzzer.SoundOut(new ushort[] { 1, 3400, 100, 40 });
            // SoundOut writes nothing until Open succeeds.
            Assert.Empty(Devices.Out("BUZ1"));
            Assert.True(Buzzer.Open());
            Buzzer.SoundOut(new ushort[] { 1, 3400, 100, 40 });
            Buzzer.SoundOut(new ushort[] { 2, 1600, 60, 40, 1, 2400, 200, 40 });
            // Each call appends its own bytes, and nothing is cleared between calls.
            Assert.Equal(SoundOK.Concat(SoundReady), Devices.Out("BUZ1"));
            Buzzer.Close();
        }

        [Fact]
        public void MagCardSwipeGivesItsTracks()
        {
            Devices.Fresh();
            var mag = new MagClass();
            int reads = 0;
            string[] tracks = null;
            mag.OnMagCardRead += (s, e) => { tracks = new[] { mag.Mag1Data, mag.Mag2Data, mag.Mag3Data }; reads++; };
            Assert.True(mag.Open());
            Devices.Put("MAG1.in", "%B4000123412341234^DOE/JOHN?\n;4000123412341234=2512?\n\n");
            Devices.WaitFor(() => reads == 1);
            // The empty third line gives null for track 3, not an empty string, and the handler
            // fires once for the whole swipe.
            Assert.Equal(new[] { "%B4000123412341234^DOE/JOHN?", ";4000123412341234=2512?", null }, tracks);
            mag.Close();
        }

        [Fact]
        public void IButtonKeyIsReadOnceAndItsRemovalReported()
        {
            Devices.Fresh();
            Buzzer.Open();
            var ib = new iButtonClass();
            int reads = 0, gone = 0;
            byte family = 0;
            string serial = null;
            ib.OniButtonRead += (s, e) => { family = ib.FamilyCode; serial = ib.SerialNumber; reads++; };
            ib.OniButtonDisconnect += (s, e) => gone++;
            Assert.True(ib.Open());
            ib.Start();
            File.WriteAllText(Devices.PathOf("HDQ1.in"), "01 56 34 12 00 00 00 9C");     // a wrong CRC: no key read
            Thread.Sleep(300);
            Assert.Equal(0, reads);
            File.WriteAllText(Devices.PathOf("HDQ1.in"), "01 56 34 12 00 00 00 05");
            Devices.WaitFor(() => reads == 1);
            Thread.Sleep(300);
            // The key stays in place, yet no second read comes, so a key is read once for each
            // time it is put in.
            Assert.Equal(1, reads);
            Assert.Equal(1, family);
            Assert.Equal("000000001193046", serial);      // 0x123456, the serial bytes in reverse
            // A read plays SoundOK on the buzzer opened above, and the removal below adds
            // SoundReady.
            Assert.Equal(SoundOK, Devices.Out("BUZ1"));

            File.Delete(Devices.PathOf("HDQ1.in"));
            Devices.WaitFor(() => gone == 1);
            Assert.Equal(SoundOK.Concat(SoundReady), Devices.Out("BUZ1"));

            ib.Stop();
            Thread.Sleep(100);
            File.WriteAllText(Devices.PathOf("HDQ1.in"), "01 56 34 12 00 00 00 05");
            Thread.Sleep(300);
            // After Stop the key is not read again, even when it is written back.
            Assert.Equal(1, reads);
            ib.Close();
            Buzzer.Close();
        }

        [Fact]
        public void PowerClassDrawerIdCpuEventsAndPowerStates()
        {
            Devices.Fresh();
            var pwr = new PowerClass();
            var events = new System.Collections.Generic.List<PowerType>();
            pwr.OnPwrChange += (s, e) => { lock (events) events.Add(pwr.PowerEvent); };
            Assert.True(pwr.Open());

            pwr.OpenDraw(1);
            string version = null, id = null;
            Assert.False(pwr.GetDeviceID(ref version, ref id));
            File.WriteAllText(Devices.PathOf("PKD1.id"), "21 00 11 22 33 44 55 66 77 88 99 AA BB");
            // GetDeviceID fails while PKD1.id is absent; once the file exists, its first byte 0x21
            // becomes version 2.1 and the other twelve bytes become the hex id.
            Assert.True(pwr.GetDeviceID(ref version, ref id));
            Assert.Equal("2.1", version);
            Assert.Equal("00112233445566778899AABB", id);

            string zone = "/sys/class/thermal/thermal_zone0/temp";
            // The expected value is the kernel's millidegree reading divided by 1000, or 0 where
            // there is no thermal zone.
            Assert.Equal(File.Exists(zone) ? (byte)(int.Parse(File.ReadAllText(zone).Trim()) / 1000) : 0, pwr.GetCpuTemp());
            Assert.True(pwr.GetCpuSpeed() > 0);
            byte[] idle = new byte[4];
            Assert.Equal(4, pwr.GetCpuIdle(idle));
            Assert.InRange(BitConverter.ToInt32(idle, 0), 0, 100);

            // Each line is one power event, reported in order: 2, 3 and 5 become PowerLose,
            // PowerRecovery and PowerWaitToD3.
            Devices.Put("PKD1.in", "2\n3\n5\n");
            Devices.WaitFor(() => { lock (events) return events.Count == 3; });
            Assert.Equal(new[] { PowerType.PowerLose, PowerType.PowerRecovery, PowerType.PowerWaitToD3 }, events.ToArray());

            // While KeepWait is true a thread keeps issuing WAIT_TO_D3; after it turns false, the
            // count must stay the same over a further 200 ms.
            pwr.KeepWait = true;
            Devices.WaitFor(() => Devices.Log().Count(l => l == "PKD1 WAIT_TO_D3") >= 2);
            pwr.KeepWait = false;
            Thread.Sleep(100);
            int waits = Devices.Log().Count(l => l == "PKD1 WAIT_TO_D3");
            Thread.Sleep(200);
            Assert.Equal(waits, Devices.Log().Count(l => l == "PKD1 WAIT_TO_D3"));

            pwr.SetPowerButtonSleepMode(PowerButtonSleepMode.GotoD3);
            Assert.True(pwr.SetPowerWaitToD3Mode(true));
            pwr.GPRSPowerControlOn();
            pwr.GPRSPowerControlOff();
            pwr.ShutdownPower();
            pwr.SleepPower();
            pwr.D2Power();
            PowerClass.D0Power();
            // Every other command appears once, in call order; the WAIT_TO_D3 repeats are filtered
            // out because their count varies.
            Assert.Equal(new[] {
                "PKD1 OPEN_DRAWER 1", "PKD1 SET_M3_UPS_MODE 3", "PKD1 SET_WAIT_TO_D3 1", "PKD1 SET_GPRS_POWER_CONTROL 1",
                "PKD1 SET_GPRS_POWER_CONTROL 0", "SetDevicePower PKD1: 1 4", "SetSystemPowerState NULL 0x200000 0x1000",
                "SetSystemPowerState systemidle 0x200000 0x1000", "SetSystemPowerState NULL 0x10000 0x1000" },
                Devices.Log().Where(l => l != "PKD1 WAIT_TO_D3"));

            var st = new SYSTEM_POWER_STATUS_EX();
            // The extended call returns 1 and reports an unknown backup battery, with its full
            // life time at 0xFFFFFFFF.
            Assert.Equal(1u, PowerClass.GetSystemPowerStatusEx(ref st, true));
            Assert.Equal(BatteryFlag.Unknown, st.BackupBatteryFlag);            // no backup battery reading here
            Assert.Equal(0xFFFFFFFFu, st.BackupBatteryFullLifeTime);
            var st2 = new SYSTEM_POWER_STATUS_EX2();
            uint size = (uint)Marshal.SizeOf(st2);
            // The second form returns the size it was given, and its AC status matches the first
            // call's.
            Assert.Equal(size, PowerClass.GetSystemPowerStatusEx2(ref st2, size, true));
            Assert.Equal(st.ACLineStatus, st2.SystemPowerState.ACLineStatus);
            // The AC and battery values are checked only on a machine with no power supply
            // entries.
            if (!Directory.Exists("/sys/class/power_supply") || Directory.GetDirectories("/sys/class/power_supply").Length == 0)
            {
                Assert.Equal(ACLineStatus.Online, st.ACLineStatus);
                Assert.Equal(BatteryFlag.NoBattery, st.BatteryFlag);
            }

            pwr.Close();
            Thread.Sleep(200);
            // Close must end both the event thread and the KeepWait thread.
            Assert.False(Devices.Field<Thread>(pwr, "thdPwr").IsAlive);
            Assert.False(Devices.Field<Thread>(pwr, "thdKeepWait").IsAlive);
        }

        [Fact]
        public void TelCatReportsRingsAndCallsUntilClosed()
        {
            Devices.Fresh();
            var tc = new TelCatClass();
            TelCatEventArgs ring = null, call = null;
            tc.OnRingDetect += (s, e) => ring = (TelCatEventArgs)e;
            tc.OnCallIn += (s, e) => call = (TelCatEventArgs)e;
            Assert.True(tc.open());
            // RING and CALL lines each carry a line number, and CALL adds the caller's number.
            Devices.Put("CAT1.in", "RING 2\nCALL 1 0212345678\n");
            Devices.WaitFor(() => call != null);
            Assert.Equal(2, ring.line);
            Assert.Equal(1, call.line);
            Assert.Equal("0212345678", call.PhoneNumber);
            tc.Close();
            Devices.WaitFor(() => !Devices.Field<Thread>(tc, "m_thd").IsAlive);
        }

        [Fact]
        public void CustomerDisplayTextModel()
        {
            Devices.Fresh();
            // The size in SLD1.in selects the model, and 9x1 gives the text display VFD1x9.
            File.WriteAllText(Devices.PathOf("SLD1.in"), "9x1");
            var cd = new CDisplayClass();
            Assert.True(cd.Open());
            int col = 0, row = 0;
            cd.GetLCDInfo(ref col, ref row);
            Assert.Equal(new[] { 9, 1 }, new[] { col, row });
            Assert.Equal(CDisplayModel.VFD1x9, cd.Model);
            Assert.False(cd.GraphicsMode);
            cd.ClrSubLCD();
            cd.Show(new byte[] { 0x31, 0x32, 0x33, 0x34 }, 3);
            // ClrSubLCD sends 1B 40, and Show sends only the first three of its four bytes, as its
            // count asks.
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x31, 0x32, 0x33 }, Devices.Out("SLD1"));

            cd.BackLightOn();
            cd.BackLightOff();
            cd.SetLCDContrast(10, 20);
            cd.SetLCDContrast(30);
            int grad = 0, range = 0;
            Assert.True(cd.GetLCDContrast(ref grad));
            Assert.True(cd.GetLCDContrastRange(ref range));
            // The contrast reads back the last single value set, 30, and the range reads as 0x3F.
            Assert.Equal(new[] { 30, 0x3F }, new[] { grad, range });
            cd.SetGraphMode(true);
            Assert.True(cd.GraphicsMode);
            Assert.Equal(new[] { "SLD1 BACKLIGHT ON", "SLD1 BACKLIGHT OFF", "SLD1 CONTRAST 10 20", "SLD1 CONTRAST 30", "SLD1 GRAPHMODE 1" }, Devices.Log());
            cd.Close();
        }

        [Fact]
        public void CustomerDisplayGraphicModelSendsThePackedImage()
        {
            Devices.Fresh();
            // 128x24 selects the graphics display VFD24x128, and Open sends a blank page straight
            // away.
            File.WriteAllText(Devices.PathOf("SLD1.in"), "128x24");
            var cd = new CDisplayClass();
            Assert.True(cd.Open());
            int col = 0, row = 0;
            cd.GetLCDInfo(ref col, ref row);
            Assert.Equal(CDisplayModel.VFD24x128, cd.Model);
            Assert.True(cd.GraphicsMode);
            Assert.Equal(new byte[400], Devices.Out("SLD1"));            // a blank page: 16 bytes a row, 24 rows, 16 more

            cd.gr.FillRectangle(cd.brush, 0, 0, 12, 2);
            cd.Show();
            byte[] page = Devices.Out("SLD1").Skip(400).ToArray();
            Assert.Equal(400, page.Length);
            // Pixels pack eight to a byte with the leftmost pixel in the high bit, so 12 pixels
            // give FF then F0; each row starts 16 bytes after the one before.
            Assert.Equal(new byte[] { 0xFF, 0xF0, 0 }, page.Take(3));
            Assert.Equal(new byte[] { 0xFF, 0xF0, 0 }, page.Skip(16).Take(3));
            // Everything from the third row on stays blank.
            Assert.Equal(0, page.Skip(32).Sum(b => b));
            using (var png = Devices.Png("SLD1.png"))
                Assert.Equal(new System.Drawing.Size(128, 24), png.Size);

            cd.ClrSubLCD();
            // Clearing sends a third blank page, after the 800 bytes of the first two.
            Assert.Equal(new byte[400], Devices.Out("SLD1").Skip(800));
            cd.Close();
        }

        [Fact]
        public void IEDownloadReportsEachFile()
        {
            Devices.Fresh();
            var ie = new IEClass();
            var names = new System.Collections.Generic.List<string>();
            ie.OnFileDownLoad += (s, e) => { lock (names) names.Add(ie.FileName); };
            Assert.True(ie.Open());
            // Each line names one downloaded file, and FileName holds that name while the handler
            // runs.
            Devices.Put("IE.in", "\\Temp\\menu.xml\n");
            Devices.WaitFor(() => { lock (names) return names.Count == 1; });
            Assert.Equal("\\Temp\\menu.xml", names[0]);
            ie.Close();
        }

        [Fact]
        public void GprsDialsWithItsEntryAndUserAndReportsAFailedDial()
        {
            Devices.Fresh();
            var g = new GPRSClass { Login = "shop7", Password = "secret" };
            Assert.True(g.Connect());
            Assert.True(g.Established);
            g.Disconnect();
            Assert.False(g.Established);
            g.ConnectionName = "";
            // An empty ConnectionName makes Connect fail and leaves the dial error in ErrorCode.
            Assert.False(g.Connect());
            Assert.Equal(623u, g.ErrorCode);
            g.Dispose();
            // Each dial logs the entry name and the login, and the first dial used the default
            // entry GPRS.
            Assert.Equal("RasDial GPRS shop7", Devices.Log()[0]);
            Assert.StartsWith("RasHangUp ", Devices.Log()[1]);
            Assert.Equal("RasDial  shop7", Devices.Log()[2]);
        }

        [Fact]
        public void DebugLogsOnlyWhileOnAndShowsFreeMemory()
        {
            Devices.Fresh();
            DebugClass.Debug = false;
            DebugClass.ShowLog("hidden");
            DebugClass.Debug = true;
            DebugClass.ShowLog("shown");
            DebugClass.Debug = false;
            // ShowLog writes only while Debug is true.
            Assert.Equal(new[] { "DebugMsg shown" }, Devices.Log());

            var lb = new Label();
            DebugClass.Init(lb);
            // Init fills the label some time after it returns, with the free memory as a positive
            // number; Close stops the updates.
            Devices.WaitFor(() => lb.Text.Length > 0);
            Assert.True(uint.Parse(lb.Text) > 0);
            DebugClass.Close();
        }
    }
}
