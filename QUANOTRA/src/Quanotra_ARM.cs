/*
 * Wraps a Windows CE stream driver opened as "PKD1:" and the coredll power calls, exposing
 * cash-drawer, power-button, GPRS-power and CPU queries as one-byte or four-byte IOControl
 * exchanges. Open must succeed before anything else, because it starts two background threads that
 * share the same device handle. One thread loops on the power-monitor request and raises
 * OnPwrChange with the latest PowerType. The other blocks on a ManualResetEvent that the KeepWait
 * property sets or resets. Close stops both threads before closing the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;

namespace QUANOTRA
{
    /// <summary>
    /// Request codes passed as the IOControl code to the "PKD1:" device; each PowerClass method
    /// below picks one and fixes the buffer sizes for it.
    /// </summary>
    public enum PKD_IOCTRL
    {
        OPEN_DRAWER         = 0x0001,
        MONITOR_POWER       = 0x0002,
        GET_PRODUCT_ID      = 0x0003,

        SET_GPRS_POWER_CONTROL = 0x9, // ext power control by app

        SET_M3_UPS_MODE        = 0xA, // power button mode setting
        SET_WAIT_TO_D3         = 0x52, // wait to d3 mode setting
        WAIT_TO_D3             = 0x53,  // wait to d3 proc

        GET_CPU_TEMP           = 0x64,
        GET_CPU_SPEED           = 0x65,
        GET_CPU_IDLE            = 0x66,
    }

	public enum POWER_STATE:uint
    {
		D0 = 0, 
		D1, 
		D2, 
		D3, 
		D4
	}
	public enum DevicePowerState
	{
		Unspecified = -1,
		D0,
		D1,
		D2,
		D3,
		D4
	}

    public enum FILE_DEVICE : ushort
    {
        FILE_STREAM = 30,
        HAL     = 0x0101,
        CONSOLE = 0x0102,
        PSL     = 0x103,
        SERVICE = 0x104,
        NLED    = 0x105,
        NOTIFY  = 0x106,
        GPS     = 0x107,
        SQM     = 0x108,
        USERDRIVER = 0x109,
        REFLECTOR  = 0x10A,
        CE_DMA     = 0x110,
        FLASH      = 0x111,
        CONNMGR_SERVICE = 0x112,
        BACKLIGHT  = 0x113,
        SENSOR_COMMON_MDD = 0x114,
        PARTITION = 0x115, 
        STORE     = 0x116,
        ULDR      = 0x117, 
        TOUCH     = 0x118,  
        LIGHT     = 0x119,  
    }
    public enum FILE_ACCESS : byte
    {
        ANY = 0,
        READ = 1,
        WRITE = 2
    }
    public enum FILE_METHOD : byte
    {
        BUFFERED = 0,
        IN_DIRECT = 1,       // data_in/none
        OUT_DIRECT = 2,      // none/data_out
        NEITHER = 3
    }


    public enum CDisplayModel
    {
        VFD1x9,
        VFD24x128,
        LCD32x240,
        LCD32x144,
        LCD65x132,
        LCD65x264,
        COG64x384,
    }

    /// <summary>
    /// Sequential layout makes the marshalled field order match the native touch-input record, so
    /// private fields must stay in place even though callers only read x, y, dwID and dwFlags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CETOUCHINPUT
    {
        public int x, y;
        uint hSource;          // private, better not to touch
        public uint dwID;      // point ID
        public uint dwFlags;   // point flags
        uint dwMask;
        uint dwTime;
        uint cxContact;
        uint cyContact;
        uint dwPropertyOffset;
        uint cbProperty;
    }

    /// <summary>
    /// PowerMonitor casts the single byte from the power-monitor request straight to this enum, so
    /// the numeric order here has to match the driver's codes.
    /// </summary>
    public enum PowerType
    {
        PowerKeyDown=0,
        PowerKeyUp,
        PowerLose,
        PowerRecovery,
        PowerNormal,
        PowerWaitToD3
    }

    /// <summary>
    /// ACLineStatus
    ///  Device draws power from the AC power line.
    /// </summary>
    public enum ACLineStatus : byte
    {
        Offline		= 0x00,
        Online 		= 0x01,
	    BackUp 		= 0x02,
	    Unknown 	= 0xFF,
    }

    public enum BatteryFlag : byte
    {
        High 		=0x01,
	    Low 		=0x02,
	    Critical 	=0x04,
	    Charging 	=0x08,
	    NoBattery 	=0x80,
	    Unknown 	=0xFF
    }

    public enum BatteryChemistry : byte
    {
	    Alkaline	= 0x01,
	    NICD		= 0x02,
	    NIMH		= 0x03,
	    LION		= 0x04,
	    LIPOLY		= 0x05,
	    ZINCAIR		= 0x06,
	    Unknown 	= 0xFF,
    }

    /// <summary>
    /// The byte value of each member is sent as-is with the power-button mode request, so members
    /// must keep their 0 to 3 order.
    /// </summary>
    public enum PowerButtonSleepMode : byte
    {
        Default = 0,  // 0: keep default 
        GotoD1,       // 1: goto d1 mode
        GotoD2,
        GotoD3,
    }

    /// <summary>
    /// Hosts the "PKD1:" device handle plus the monitor and wait-to-D3 threads; all instance
    /// methods other than Open assume the handle is already open.
    /// </summary>
    public class PowerClass
    {
        [DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public extern static UInt32 GetSystemPowerStatusEx(ref SYSTEM_POWER_STATUS_EX lpSystemPowerStatus, bool fUpdate);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public extern static UInt32 GetSystemPowerStatusEx2(ref SYSTEM_POWER_STATUS_EX2 lpSystemPowerStatus, UInt32 dwLen, bool fUpdate);

        // SystemPowerState can be type string or of type IntPtr
        [DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public extern static UInt32 SetSystemPowerState(IntPtr psState, UInt32 StateFlags, UInt32 Options);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public extern static UInt32 SetSystemPowerState(string psState, UInt32 StateFlags, UInt32 Options);

        public const uint POWER_STATE_SUSPEND       = 0x00200000;
        public const uint POWER_STATE_ON            = 0x00010000;    // Full On = full power for processor, backlights
        public const uint POWER_FORCE               = 0x00001000;

        /// <summary>
        /// Single handle shared by the caller's thread and both background threads.
        /// </summary>
        Device PwrDrawer;
        Thread thdPwr;
        Thread thdKeepWait;
        ManualResetEvent KeepWaitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Backing value for KeepWait; KeepWaitEvent mirrors it so the worker thread can block on
        /// it.
        /// </summary>
        bool m_wait = false;
        /// <summary>
        /// Last power event read by PowerMonitor; stays PowerKeyUp until the driver reports
        /// something.
        /// </summary>
        PowerType PwrStatus = PowerType.PowerKeyUp;
        /// <summary>
        /// Loop guard for PowerMonitor; Close sets it before aborting so the loop also stops at its
        /// next check.
        /// </summary>
        private bool thdEnd;

        /// <summary>
        /// Handlers are invoked on the PowerMonitor thread, not the UI thread, with null event
        /// args.
        /// </summary>
        private EventHandler pwrChange;
        public event EventHandler OnPwrChange
        {
            add      { pwrChange += value; }
            remove   { pwrChange -= value; }
        }

        public PowerClass()
        {
            PwrDrawer = new Device("PKD1:", WINAPI.GENERIC_READ | WINAPI.GENERIC_WRITE);
        }

        public bool Open()
        {
            bool rs = PwrDrawer.Open();
            if (rs)
            {
                // Both threads start only after the device opens, since each one calls IOControl
                // on it right away. An earlier Close has set thdEnd.
                thdEnd = false;
                thdKeepWait = new Thread(new ThreadStart(KeepWaitProc));
                thdKeepWait.Start();
                thdPwr = new Thread(new ThreadStart(PowerMonitor));
                thdPwr.Start();
            }
            return rs;
        }

        /// <summary>
        /// Returns 0 whenever the driver does not hand back exactly one byte, so 0 cannot be told
        /// apart from a failed read.
        /// </summary>
        public byte GetCpuTemp()
        {
            byte rs = 0;
            byte[] buf = new byte[1];
            int ret = 0;
            PwrDrawer.IOControl((int)PKD_IOCTRL.GET_CPU_TEMP, null, 0, buf, 1, ref ret);
            if (ret == 1)
            {
                rs = buf[0];
            }
            return rs;
        }

        private void PowerWaitToD3()
        {
            int ret = 0;
            PwrDrawer.IOControl((int)PKD_IOCTRL.WAIT_TO_D3, null, 0, null, 0, ref ret);
        }

        /// <summary>
        /// Runs only while KeepWaitEvent is set: each pass issues one WAIT_TO_D3 request and then
        /// pauses 50 ms. Once KeepWait is cleared, the thread parks in WaitOne until it is set
        /// again or Close aborts it.
        /// </summary>
        private void KeepWaitProc()
        {
            thdKeepWait.Priority = ThreadPriority.Highest;
            while (true)
            {
                KeepWaitEvent.WaitOne();
                PowerWaitToD3();
                Thread.Sleep(50);
            }
        }
        
        /// <summary>
        /// Setting true releases KeepWaitProc into its repeat loop, and setting false makes it
        /// block at its next WaitOne; reading returns the last value set.
        /// </summary>
        public bool KeepWait
        {
            set
            {
                m_wait = value;
                if (m_wait)
                    KeepWaitEvent.Set();
                else
                    KeepWaitEvent.Reset();
            }
            get
            {
                return m_wait;
            }
        }

        public PowerType PowerEvent
        {
            get
            {
                return PwrStatus;
            }
        }

        /// <summary>
        /// thdEnd is raised first so PowerMonitor will not loop again. Both threads are then
        /// aborted, with a 100 ms pause when any thread existed, before the device handle they use
        /// is closed.
        /// </summary>
        public void Close()
        {
            bool bReleased = false;

            thdEnd = true;
            if (thdPwr != null)
            {
                thdPwr.Abort();
                bReleased = true;
            }
            if (thdKeepWait != null)
            {
                thdKeepWait.Abort();
                bReleased = true;
            }
            if (bReleased) Thread.Sleep(100);
            PwrDrawer.Close();
        }

        private void PowerMonitor()
        {
            byte[] PwrMsg = new byte[1] ;
            while (!thdEnd)
            {
                int ret=0;
                // A failed call or one without its byte brings no event.
                if (!PwrDrawer.IOControl((int)PKD_IOCTRL.MONITOR_POWER, null, 0, PwrMsg, 1, ref ret) || ret != 1)
                    continue;
                // The byte becomes the PowerType stored for PowerEvent before subscribers are
                // told, so a handler reading PowerEvent sees this value.
                PwrStatus = (PowerType)PwrMsg[0];
                if (pwrChange != null)
                {
                    pwrChange(this, null);
                }
            }
        }

        /// <summary>
        /// Expects exactly 13 bytes back: byte 0 carries the version as two nibbles (0x12 gives
        /// "1.2"), and bytes 1 to 12 become a 24-character uppercase hex id. On any other length
        /// both outputs stay empty and false is returned.
        /// </summary>
        public bool GetDeviceID(ref string version, ref string id)
        {
            id = "";
            version = "";
            byte[] data = new byte[13];
            int ret = 0;
            PwrDrawer.IOControl((int)PKD_IOCTRL.GET_PRODUCT_ID, null, 0, data, 13, ref ret);
            if(ret == 13)
            {
                version = (data[0] >> 4).ToString() + "." + (data[0] & 0x0F).ToString();
                for (int i = 1; i < 13; i++)
                {
                    id += data[i].ToString("X2");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The drawer number travels as an ASCII digit, so n = 1 sends the byte 0x31.
        /// </summary>
        public void OpenDraw(int n)
        {
            byte[] cmd; 
            int ret;
            cmd=new byte[1];
            cmd[0]=(byte)('0'+n);
            ret=0;
            PwrDrawer.IOControl((int)PKD_IOCTRL.OPEN_DRAWER, cmd, 1, null, 0, ref ret);
        }

        public void SetPowerButtonSleepMode(PowerButtonSleepMode mode)
        {
            byte[] cmd = new byte[1]; 
            int ret=0;
            cmd[0] = (byte)mode;
            PwrDrawer.IOControl((int)PKD_IOCTRL.SET_M3_UPS_MODE, cmd, 1, null, 0, ref ret);
        }

        /// <summary>
        /// Sends 1 or 0 and returns only whether the IOControl call succeeded.
        /// </summary>
        public bool SetPowerWaitToD3Mode(bool on)
        {
            byte[] cmd = new byte[1];
            int ret = 0;

            cmd[0] = (byte)(on?1:0);
            return PwrDrawer.IOControl((int)PKD_IOCTRL.SET_WAIT_TO_D3, cmd, 1, null, 0, ref ret);
        }

        public void GPRSPowerControlOn()
        {
            byte[] cmd;
            int ret;
            cmd = new byte[1];
            // The same request with byte 1 switches the external power on; GPRSPowerControlOff
            // sends the array's default 0.
            cmd[0] = 1;
            ret = 0;
            PwrDrawer.IOControl((int)PKD_IOCTRL.SET_GPRS_POWER_CONTROL, cmd, 1, null, 0, ref ret);  
        }

        public void GPRSPowerControlOff()
        {
            byte[] cmd;
            int ret;
            cmd = new byte[1];
            ret = 0;
            PwrDrawer.IOControl((int)PKD_IOCTRL.SET_GPRS_POWER_CONTROL, cmd, 1, null, 0, ref ret);  
        }

        /// <summary>
        /// Delegates to the Device wrapper rather than an IOControl code.
        /// </summary>
        public void ShutdownPower()
        {
            PwrDrawer.ShutdownPower();
        }

        /// <summary>
        /// Forces a system suspend through coredll with no named state (null pointer).
        /// </summary>
        public void SleepPower()
        {
            SetSystemPowerState(IntPtr.Zero, POWER_STATE_SUSPEND, POWER_FORCE);
        }

        /// <summary>
        /// Low Power state; activity restricted to handling events and autonomous operation; playing or capturing audio or video is permitted in this state
        /// include POWER_STATE_RESET, POWER_STATE_QUIESCENT
        /// </summary>
        public void D2Power()
        {
            SetSystemPowerState("systemidle", POWER_STATE_SUSPEND, POWER_FORCE);
        }

        /// <summary>
        /// Static because it only calls coredll and needs no device handle.
        /// </summary>
        public static void D0Power()
        {
            SetSystemPowerState(IntPtr.Zero, POWER_STATE_ON, POWER_FORCE);
        }

        /// <summary>
        /// Reads four bytes and converts them with CovTool.toUInt; returns 0 if the driver did not
        /// return exactly four.
        /// </summary>
        public UInt32 GetCpuSpeed()
        {
            UInt32 rs = 0;
            byte[] buf = new byte[4];
            int ret = 0;
            PwrDrawer.IOControl((int)PKD_IOCTRL.GET_CPU_SPEED, null, 0, buf, 4, ref ret);
            if (ret == 4)
            {
                rs = CovTool.toUInt(buf, 0);
            }
            return rs;
        }

        /// <summary>
        /// Fills the caller's buffer, which must hold at least four bytes, and returns how many
        /// bytes the driver wrote rather than a decoded value.
        /// </summary>
        public Int32 GetCpuIdle(byte[] buf)
        {
            Int32 ret = 0;
            PwrDrawer.IOControl((int)PKD_IOCTRL.GET_CPU_IDLE, null, 0, buf, 4, ref ret);
            return ret;
        }

    }
}
