using System;
using System.Text;

namespace QUANOTRA
{
    //**********************************************************//
    /// <summary>
    /// QUANOTRA IE Download file
    /// </summary>
    public class IEClass {
        /// <summary>
        /// The handlers live in the private field ac, which the worker thread reads before raising
        /// the event.
        /// </summary>
        public event EventHandler OnFileDownLoad
        {
            add { ac += value; }
            remove { ac -= value; }
        }
        private const string DllName = "TvOut.dll";
        [System.Runtime.InteropServices.DllImport(DllName)]
		static extern bool InitIEDownLoadMsgQ();
        [System.Runtime.InteropServices.DllImport(DllName)]
		static extern IntPtr GetIEDownLoadMsgQ();
        System.Threading.Thread thd;
        EventHandler ac;
        private string m_file;
        /// <summary>
        /// Open Class
        /// </summary>
        /// <returns>Result, True : Success, False : Fail</returns>
		public bool Open() {
			bool val = InitIEDownLoadMsgQ();
            if (val){
				thd = new System.Threading.Thread(new System.Threading.ThreadStart(Main));
				thd.Start();
            }
            return val;
		}

		/// <summary>
		/// Runs forever on the thread started by Open. While the native queue returns no string it
		/// polls every 100 ms. Each new path overwrites m_file before handlers run.
		/// </summary>
		private void Main() {
			for(;;){
				m_file =  System.Runtime.InteropServices.Marshal.PtrToStringUni(GetIEDownLoadMsgQ());
				if ( m_file == null) {
					System.Threading.Thread.Sleep(100);
					continue;
				}
                // Raised on the worker thread, not the UI thread, so Windows Forms handlers must
                // marshal before touching controls. FileName should be read inside the handler,
                // because the next message replaces it.
                if (ac != null)
                    ac(this, null);
			}
		}
        /// <summary>
        /// Close Class
        /// </summary>
		public void Close() {
			if (thd != null){
				// The 200 ms pause gives the aborted thread time to unwind before the caller
				// continues.
				thd.Abort();
				System.Threading.Thread.Sleep(200);
			}
        }

        /// <summary>
        /// Download File Path
        /// </summary>
        public String FileName
        {
            get { return m_file; }
        }
     }
    //**********************************************************//

    //**********************************************************//
    /// <summary>
    /// QUANOTRA MAG Card
    /// </summary>
    public class MagClass{
        private Device MagCard;
        System.Threading.Thread Magthd;
        public event EventHandler OnMagCardRead;
        byte[] MagData = new byte[1024];
        
        int len1;
        int len2;
        int len3;
        private String m_Mag1;
        private String m_Mag2;
        private String m_Mag3;

        /// <summary>
        /// MAG Card Initialize Class
        /// </summary>
        public MagClass() {
            MagCard = new Device("MAG1:", WINAPI.GENERIC_READ);
        }

        #region MAG카드처리
        /// <summary>
        /// 마그네틱 카드 데이터 처리
        /// </summary>
        public void MakeMagHeader(Byte[] buf){
            len1 = CovTool.toInt(buf,0);
            len2 = CovTool.toInt(buf,4);
            len3 = CovTool.toInt(buf,8);

            if (len1 > 0 && len1 <= 140 - 12)
                m_Mag1 = CovTool.toString(buf,12,len1);
            else
                m_Mag1 = null;

            if (len2 > 0 && len2 <= 240 - 140)
                m_Mag2 = CovTool.toString(buf,140,len2);
            else
                m_Mag2 = null;

            // Track 3 is bounded by the buffer length, not a fixed slot, so a larger buffer allows
            // a longer track 3.
            if (len3 > 0 && len3 <= buf.Length - 240)
                m_Mag3 = CovTool.toString(buf,240,len3);
            else
                m_Mag3 = null;
        }
        #endregion

        #region 기본동작처리
        /// <summary>
        /// MAG Card Open
        /// </summary>
        /// <returns>True : Success, False : Fail</returns>
		public bool Open(){
			bool val;
			if (val = MagCard.Open()){
				Magthd = new System.Threading.Thread(new System.Threading.ThreadStart(MagProc));
				Magthd.Start();
			}
			return val;
		}

		/// <summary>
		/// MAG Card Close
		/// </summary>
		public void Close(){
			if (Magthd != null){
				// The thread is stopped before the handle is closed, so MagProc is no longer
				// reading while MagCard closes.
				Magthd.Abort();
				System.Threading.Thread.Sleep(200);
			}
			MagCard.Close();
		}

		/// <summary>
		/// Read returns 0 when nothing arrived or ReadFile failed, and either case is treated as no
		/// card. The three track properties are refilled before OnMagCardRead fires on this thread.
		/// </summary>
		private void MagProc(){
			bool cont = true;
			while(cont){
				int rsize = MagCard.Read(MagData, MagData.Length);
				if (rsize != 0){
					MakeMagHeader(MagData);
					if (OnMagCardRead != null)
						OnMagCardRead(this,null);
				}
				System.Threading.Thread.Sleep(100);
			}
		}
        #endregion

        #region 외부접속자
        /// <summary>
        /// MAG Card 1 Track Data
        /// </summary>
		public String Mag1Data
		{
            get { return m_Mag1; }
		}

        /// <summary>
        /// MAG Card 2 Track Data
        /// </summary>
		public String Mag2Data
		{
            get { return m_Mag2; }
		}

        /// <summary>
        /// MAG Card 3 Track Data
        /// </summary>
		public String Mag3Data
		{
            get { return m_Mag3; }
		}

        #endregion
    }
    //**********************************************************//


    /// <summary>
    /// QUANOTRA Device Class
    /// </summary>
    public class Device {
        private string DeviceName;
        private IntPtr m_Handle;
        private uint DeviceMode;
		private bool isOpen;
        #region DLL기본함수
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
		public static extern bool WriteFile(IntPtr h_comm, byte[] text, int length, ref int length2, int overlap);
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        public static extern bool ReadFile(IntPtr h_comm, byte[] text, int length, ref int length2, int overlap);
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
		public static extern bool DeviceIoControl(IntPtr h_comm,int code,byte[] inBuf,int InBufSize,byte[] outBuf,int outBufSize, ref int BytesReturned,int overlap);
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
		public static extern IntPtr CreateFile( string FileName,
								uint DesiredAccess,
								uint ShareMode,
								uint SecurityAttributes,
								uint CreationDisposition,
								uint FlagsAndAttributes,
								int hTemplateFile);
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
		public static extern bool CloseHandle(IntPtr h_comm);
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        private static extern uint SetDevicePower(string Device,
                                    uint flag,
                                    uint mode);

        #endregion
        /// <summary>
        /// Device Handle
        /// </summary>
		public IntPtr Handle{
			get{ return m_Handle; }
		}

        /// <summary>
        /// Create class
        /// </summary>
        /// <param name="name">Device Name</param>
        /// <param name="mode">Device Mode, Use FILE_ACCESS CreateFile();</param>
		public Device(string name,uint mode){
			DeviceName = name;
			DeviceMode = mode;
		}
        /// <summary>
        /// Power Off
        /// </summary>
		public void ShutdownPower(){
			SetDevicePower(DeviceName,WINAPI.POWER_NAME,(uint)POWER_STATE.D4);
		}
        /// <summary>
        /// Device IOControl
        /// </summary>
        /// <param name="code">IO Control code</param>
        /// <param name="inbuf">Input data</param>
        /// <param name="insize">Input data size</param>
        /// <param name="obuf">Output data</param>
        /// <param name="osize">Output data size</param>
        /// <param name="rsize">Last data size</param>
        /// <returns></returns>
		public bool IOControl(int code,byte[] inbuf,int insize,byte[] obuf,int osize,ref int rsize){
			// Cleared first so a failed call does not leave the caller's earlier count in rsize.
			rsize = 0;
			return DeviceIoControl(m_Handle,code,inbuf,insize,obuf,osize,ref rsize,0);
		}


        /// <summary>
        /// Device Open
        /// </summary>
        /// <returns>Result, True : Success, False : Fail</returns>
		public bool Open(){
			// Reopening closes the earlier handle first, so one Device never holds two handles.
			if ( isOpen )
				Close();
			// The share mode is 0, so no other opener can hold the device while this handle is
			// open.
			m_Handle = CreateFile(DeviceName,DeviceMode,0,0,WINAPI.OPEN_EXISTING,0,0);
			// Success means only that CreateFile returned something other than -1.
			isOpen = ((int)m_Handle != WINAPI.INVALID_HANDLE_VALUE);
            return isOpen;
		}

        /// <summary>
        /// Device Close
        /// </summary>
        /// <returns>스스템 리턴값</returns>
		public bool Close(){
			// A device that is not open is not closed again: its old handle value may belong to
			// another device by now. Else the flag is cleared whatever CloseHandle returns, and
			// the caller gets the system result.
			if ( !isOpen )
				return false;
			isOpen = false;
			return CloseHandle(m_Handle);
		}

        /// <summary>
        /// Device Write
        /// </summary>
        /// <param name="buf">Write Data</param>
        /// <param name="size">Max Size</param>
        /// <returns>Result, True : Success, False : Fail</returns>
		public bool Write(byte[] buf,int size){
			int wlen = 0;
			return WriteFile(m_Handle,buf,size,ref wlen,0);
		}

        /// <summary>
        /// Device Read
        /// </summary>
        /// <param name="buf">Read Data</param>
        /// <param name="size">Max Size</param>
        /// <returns>Read Data Size</returns>
		public int Read(byte[] buf,int size){
			int rsize = 0;
			ReadFile(m_Handle,buf,size,ref rsize,0);
			return rsize;
		}

        /// <summary>
        /// Call CTL_CODE Define
        /// </summary>
        /// <param name="DeviceType">Device Type</param>
        /// <param name="Function">Function</param>
        /// <param name="Method">Method</param>
        /// <param name="Access">Access</param>
        /// <returns></returns>
        public static uint CTL_CODE(FILE_DEVICE DeviceType,
                    ushort Function,
                    FILE_METHOD Method,
                    FILE_ACCESS Access){
            // Packs the fields as DeviceType << 16, Access << 14, Function << 2, Method. For
            // example, type 0x22, function 0x800, method 0 and access 0 give 0x220000 | 0x2000 =
            // 0x222000.
            return (uint)DeviceType << 16 | (uint)Access << 14 | (uint)Function << 2 | (byte)Method;

         }
	}

    #region QUANOTRA WINAPI
    public class WINAPI {
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        public static extern bool DeleteObject(System.IntPtr hObject);
        [System.Runtime.InteropServices.DllImport("tvout.dll")]
        public static extern int GetCPUs();
        [System.Runtime.InteropServices.DllImport("tvout.dll")]
        public static extern void SetThreadCPU(int dwProcessor);

        [System.Runtime.InteropServices.DllImport("tvout.dll")]
        public static extern void SetProcessCPU(int dwProcessor);

        [System.Runtime.InteropServices.DllImport("tvout.dll")]
        public static extern int GetThreadCPU();

        [System.Runtime.InteropServices.DllImport("tvout.dll")]
        public static extern int GetProcessCPU();

        [System.Runtime.InteropServices.DllImport("tvout.dll")]
        public static extern void DebugMsg(String msg);
        /// <summary>
        /// CreateFile Open Mode
        /// </summary>
        public const uint OPEN_EXISTING = 0x00000003;
        /// <summary>
        /// CreateFile Read Mode
        /// </summary>
        public const uint GENERIC_READ = 0x80000000;
        /// <summary>
        /// CreateFile Write Mode
        /// </summary>
        public const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// INVALID Handle Value
        /// </summary>
        public const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// PowerOff TurnOnOff
        /// </summary>
        public const uint POWER_NAME = 0x00000001;  // SetDevicePower() flag value
    }
    #endregion

    //**********************************************************//
    #region GPRS

    public class GPRSClass : IDisposable {
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        public static extern uint RasDial(IntPtr dialExtensions,IntPtr phoneBookPath,IntPtr rasDialParam,uint notifierType,IntPtr notifier,ref IntPtr pRasConn);
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        public static extern uint RasHangUp(IntPtr pRasConn);
        /// <summary>
        /// The size of the block handed to RasDial. It is also written into the block's first four
        /// bytes.
        /// </summary>
        const int ENTRY_SIZE = 1464;    // RAESENTRY Size
        private IntPtr rasConn_ = IntPtr.Zero;
        private uint result_ = 0;
        private IntPtr rasEntry_ = IntPtr.Zero;

        private string connName_ = "";
        private string userName_ = "";
        private string password_ = "";
        private uint errcode = 0;
        #region 외부 접근자
        /// <summary>
        /// Connection Name
        /// </summary>
        public string ConnectionName{
            get{
                return connName_;
            }
            set{
                if (value != connName_)
                    connName_ = value;
            }
        }

        /// <summary>
        /// Dial Error Code
        /// </summary>
        public uint ErrorCode{
            get{
                return errcode;
            }
        }

        /// <summary>
        /// Login ID
        /// </summary>
        public string Login{
            get{
                return userName_;
            }
            set{
                if (value != userName_)
                    userName_ = value;
            }
        }

        /// <summary>
        /// Login Password
        /// </summary>
        public string Password{
            get{
                return password_;
            }
            set{
                if (value != password_)
                    password_ = value;
            }
        }

        /// <summary>
        /// Connected
        /// </summary>
        public bool Established{
            get{
                // Connected only when a handle exists and the last dial returned 0.
                return ((rasConn_ != IntPtr.Zero) && (result_ == 0));
            }
        }

        #endregion

        /// <summary>
        /// Create Class
        /// </summary>
		public GPRSClass(){
			ConnectionName = "GPRS";
			rasConn_ = IntPtr.Zero;
			result_ = 0;
			// The block lives for the whole instance and is released only in Dispose. An instance
			// must be disposed to free it.
			rasEntry_ = System.Runtime.InteropServices.Marshal.AllocHGlobal(ENTRY_SIZE);
			if(rasEntry_ == IntPtr.Zero)
				throw new Exception("Error cannot get Allocate memory");
		}
        /// <summary>
        /// Release instance
        /// </summary>
        public void Dispose(){
			// Hangs up before freeing the block, so nothing refers to the memory once it is
			// released.
			Disconnect();
			System.Runtime.InteropServices.Marshal.FreeHGlobal(rasEntry_);
		}

        /// <summary>
        /// Dial Up
        /// </summary>
        /// <returns>Result, True : Success, False : Fail</returns>
		public bool Connect(){
			// A redial hangs up any live connection first, which also costs the 3 s wait in
			// Disconnect.
			if(rasConn_ != IntPtr.Zero)
				Disconnect();
			FillEntry();

			// RAS 연결을 시도합니다.
			try { errcode = result_ = RasDial(IntPtr.Zero,IntPtr.Zero,rasEntry_,0,IntPtr.Zero,ref rasConn_); } 
            catch { }
			// Any nonzero result counts as failure. ErrorCode still holds the value after
			// Disconnect runs.
			if(result_ != 0) {
				Disconnect();
				return false;
			}

			return true;
		}

        /// <summary>
        /// Disconnect
        /// </summary>
        public void Disconnect(){
			if(rasConn_ != IntPtr.Zero) {
				RasHangUp(rasConn_);
				rasConn_ = IntPtr.Zero;
				// Blocks the caller for 3 s after hang-up, so a following dial starts only after
				// this pause.
				System.Threading.Thread.Sleep(3000);
			}
			else
				result_ = 0;
		}

        /// <summary>
        /// Internal Ptr Clear
        /// </summary>
		private void ClearPtr(){
			// Every byte is zeroed so each string written by FillEntry is followed by zero bytes,
			// and any field not written stays zero.
			for(int i = 0; i < ENTRY_SIZE; i++)
				System.Runtime.InteropServices.Marshal.WriteByte(
                rasEntry_ + i
                ,0x00); 
		}

        /// <summary>
        /// Fill RASENTRY 
        /// </summary>
		private void FillEntry(){
			// Must run first. The string copies below write only their own bytes and rely on this
			// zeroing for termination.
			ClearPtr();

			IntPtr wPtr = rasEntry_;
			System.Runtime.InteropServices.Marshal.WriteInt32(wPtr,ENTRY_SIZE);
			// The name is written as UTF-16, two bytes per character. "GPRS" fills offsets 4 to
			// 11.
			wPtr = rasEntry_ + 4;	//szEntryName의 포인터위치

			// szEntryName설정
			foreach(byte val in System.Text.Encoding.Unicode.GetBytes(connName_)) {
				System.Runtime.InteropServices.Marshal.WriteByte(wPtr,val);
				wPtr = wPtr + 1;
			}

			// The user name starts at offset 402 and the password at 916, both also UTF-16.
			wPtr = rasEntry_ + 402;	//szUserName의 포인터위치

			// szUserName설정
			foreach(byte val in System.Text.Encoding.Unicode.GetBytes(userName_)) {
				System.Runtime.InteropServices.Marshal.WriteByte(wPtr,val);
				wPtr = wPtr + 1;
            }

			wPtr = rasEntry_ + 916;	//szPassword의 포인터위치

			// szPassword설정
			foreach(byte val in System.Text.Encoding.Unicode.GetBytes(password_)) {
				System.Runtime.InteropServices.Marshal.WriteByte(wPtr,val);
				wPtr = wPtr + 1;
			}
		}

   }

    #endregion
    //========================================================//

    //**********************************************************//
    #region DEBUG
    public static class DebugClass{
        #region Memory Check Routine
        [System.Runtime.InteropServices.DllImportAttribute("CoreDll.dll")] 
        public static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer); 
        [System.Runtime.InteropServices.DllImportAttribute("CoreDll.dll")] 
        public static extern int GetSystemMemoryDivision( 
        ref uint lpdwStorePages, 
        ref uint lpdwRamPages, 
        ref uint lpdwPageSize 
        ); 
        public struct MEMORYSTATUS { 
            public uint dwLength;           // 구조체의 길이 
            public uint dwMemoryLoad;       // 현재 사용 중인 메모리의 %
            public uint dwTotalPhys;        // 전체 메모리 
            public uint dwAvailPhys;        // 현재 사용 가능한 메모리 
            public uint dwTotalPageFile;    // 현재 파일의 페이지 전체 사용량 
            public uint dwAvailPageFile;    // 현재 파일의 페이지에서 사용하지 않는 메모리량 
            public uint dwTotalVirtual;     // 현재 프로세스 안에서 사용가능한 가상 메모리의 전체 
            public uint dwAvailVirtual;     // 현재 프로세스 안에서 사용 가능한 가상 메모리 
        };
        #endregion
        
        static bool m_Debug = false;
        /// <summary>
        /// Debug Log
        /// </summary>
        /// <param name="msg">Log Message</param>
        public static void ShowLog(String msg){
            // Messages go to the native debug output only while Debug is true.
            if (m_Debug)
                WINAPI.DebugMsg(msg);
        }

        /// <summary>
        /// Debugging
        /// </summary>
        public static bool Debug{
            get{ return m_Debug; }
            set{ m_Debug = value; }
        }

        /// <summary>
        /// Debugging
        /// </summary>
        /// <param name="lb">Label showing available memory</param>
        public static void Init(System.Windows.Forms.Label lb){
            // Init must run before Close, since Close uses the timer created here.
            lbMem = lb;
            tmr = new System.Windows.Forms.Timer();
            tmr.Tick += new System.EventHandler(tmr_Tick);
            // This Windows Forms timer ticks on the UI thread every 200 ms, so the label can be
            // set directly.
            tmr.Interval = 200;
            lastmem = 0;
            tmr.Enabled = true;
        }

        /// <summary>
        /// Debug End
        /// </summary>
        public static void Close(){
            tmr.Enabled = false;
        }

        private static System.Windows.Forms.Timer tmr;
        private static System.Windows.Forms.Label lbMem;
        private static uint lastmem;
        static void tmr_Tick(object sender, EventArgs e) {
            AvailPhys();
        }
        /// <summary>
        /// Check Memory routine
        /// </summary>
        public static void AvailPhys(){
            uint dwStorePages = 0, dwRamPages = 0, dwPageSize = 0; 
            // Collecting and waiting for finalizers first makes the free figure exclude garbage
            // this process could reclaim.
            GC.Collect();
            GC.WaitForPendingFinalizers();    
            GetSystemMemoryDivision( 
                ref dwStorePages, 
                ref dwRamPages, 
                ref dwPageSize); 
            uint availmem;
            MEMORYSTATUS ms = new MEMORYSTATUS(); 
            GlobalMemoryStatus(ref ms); 
            availmem = ms.dwAvailPhys;
            // The label is written only when the value changes, avoiding a redraw on every tick.
            if (lastmem != availmem){
                lastmem = availmem;
                lbMem.Text = availmem.ToString();
            }
        }
    }
    #endregion
}
