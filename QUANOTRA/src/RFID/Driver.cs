/*
 * Drives a contactless card reader through one device handle and runs each card job as a state
 * machine on a background thread. SelectKey, SelectPos and, for writes, PutWriteData or PutValue
 * set the inputs first. DoJob then stores the job kind and starting state, and RFIDMain steps
 * through WorkStep: wait for a card, select it, authenticate, then read, write, change a value
 * block or rewrite the sector's access bits. Every reader request goes through Command, which
 * shares inBuf and OutBuf, so reply data must be taken from OutBuf before the next request. A
 * one-shot timer, armed when a new card number appears, sets TimeOut, and the loop polls it to
 * finish or restart the pass.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace QUANOTRA.RFID
{
	public class RFIDDriver
	{
		/// <summary>
		/// Byte size of both the request and reply buffers passed to IOControl. Command's 3-byte
		/// header plus at most 22 data bytes fits inside it.
		/// </summary>
		private const int DataLen = 26;
		// command
		public enum CommandCode
		{
			/// <summary>
			/// Command writes each of these values into inBuf[1] as the request's operation byte.
			/// </summary>
			Request=0x41,	// ===(RF_CMD_REQUEST)
			Anticoll=0x42,	// ===(RF_CMD_ANTICOLL)
			Anticoll2=0x71,	// ===(RF_CMD_ANTICOLL2)
			CascAnticoll=0x74, // ===(RF_CMD_CASCANTICOLL)
			Select=0x43,	// ===(RF_CMD_SELECT)
			CascSelect=0x75,	// ===(RF_CMD_CASCSELECT)
			Authentication=0x44,	// ===(RF_CMD_AUTHENTICATION)
			Authentication2=0x72,	// ===(RF_CMD_AUTHENTICATION2)
			AuthKey=0x73, // ===(RF_CMD_AUTHKEY)
			Halt=0x45,	// ===(RF_CMD_HALT)
			Read=0x46,	// ===(RF_CMD_READ)
			Write=0x47,	// ===(RF_CMD_WRITE)
			ULWrite=0x76,	// ===(RF_CMD_ULWRITE)
			Increment=0x48,	// ===(RF_CMD_INCREMENT)
			Decrement=0x49,	// ===(RF_CMD_DECREMENT)
			Resore=0x4A,		// ===(RF_CMD_RESORE)
			Transfer=0x4B,	// ===(RF_CMD_TRANSFER)
			Value=0x70,		// ===(RF_CMD_VALUE)
			ValueDebit=0x77,	// ===(RF_CMD_VALUE_DEBIT)
			LoadKey=0x4C,	// ===(RF_CMD_LOADKEY)
			Reset=0x4E,		// ===(RF_CMD_RESET)
			GetInfo=0x4F,	// ===(RF_CMD_GET_INFO)
			SetControlBit=0x50,	// ===(RF_CMD_SET_CONTROLBIT)
			ClrControlBit=0x51,	// ===(RF_CMD_CLR_CONTROLBIT)
			Config=0x52,		// ===(RF_CMD_CONFIG)
			WriteReg1=0x3d,	// === RF_CMD_WRITE_REG1)
      ReadReg1=0x3e,	// === RF_CMD_READ_REG1)
			Close=0x3f,		// === (RF_CMD_CLOSE)
		  CheckWrite=0x53,	// === (RF_CMD_CHECK_WRITE)
			Buzzer = 0x60,
			ReadE2 = 0x61,
			WriteE2 = 0x62,
		};
		// Key Type
		public enum KeyType
		{
			/// <summary>
			/// Mifs_AuthKey sends this value as the first byte of the AuthKey request.
			/// </summary>
			KeyA=0,
			KeyB=4
		};
		/// <summary>
		/// Status codes read from OutBuf[1] after each Command. Several names share a value (MI_OK,
		/// MI_CHK_OK and MI_CRC_ZERO are all 0), so rc.ToString() in the logs may print any alias
		/// of the same number.
		/// </summary>
		public enum RetCode
		{
			MI_OK=0,							// ===(MI_OK)		// No Error
			MI_CHK_OK=0,					// ===(MI_CHK_OK)
			MI_CRC_ZERO=0,			// ===(MI_CRC_ZERO)
			MI_CRC_NOTZERO=1,		// ===(MI_CRC_NOTZERO)
			MI_NOTAGERR=1,			// ===(MI_NOTAGERR)
			MI_CHK_FAILED=1,		// ===(MI_CHK_FAILED)
			MI_CRCERR=2,				// ===(MI_CRCERR)
			MI_CHK_COMPERR=2,		// ===(MI_CHK_COMPERR)
			MI_EMPTY=3,					// ===(MI_EMPTY)
			MI_AUTHERR=4,				// ===(MI_AUTHERR)
			MI_PARITYERR=5,			// ===(MI_PARITYERR)
			MI_CODEERR=6,				// ===(MI_CODEERR)
			MI_SERNRERR=8,			// ===(MI_SERNRERR)
			MI_KEYERR=9,				// ===(MI_KEYERR)
			MI_NOTAUTHERR=10,		// ===(MI_NOTAUTHERR)
			MI_BITCOUNTERR=11,	// ===(MI_BITCOUNTERR)
			MI_BYTECOUNTERR=12,	// ===(MI_BYTECOUNTERR)
			MI_IDLE=13,					// ===(MI_IDLE)
			MI_TRANSERR=14,			// ===(MI_TRANSERR)
			MI_WRITEERR=15,			// ===(MI_WRITEERR)
			MI_INCRERR=16,			// ===(MI_INCRERR)
			MI_DECRERR=17,			// ===(MI_DECRERR)
			MI_READERR=18,			// ===(MI_READERR)
			MI_OVFLERR=19,			// ===(MI_OVFLERR)
			MI_POLLING=20,			// ===(MI_POLLING)
			MI_FRAMINGERR=21,		// ===(MI_FRAMINGERR)
			MI_ACCESSERR=22,		// ===(MI_ACCESSERR)
			MI_UNKNOWN_COMMAND=23,// ===(MI_UNKNOWN_COMMAND)
			MI_COLLERR=24,			// ===(MI_COLLERR)
			MI_RESETERR=25,			// ===(MI_RESETERR)
			MI_INITERR=25,			// ===(MI_INITERR)
			MI_INTERFACEERR=26,// ===(MI_INTERFACEERR)
			MI_ACCESSTIMEOUT=27,// ===(MI_ACCESSTIMEOUT)
			MI_NOBITWISEANTICOLL=28,// ===(MI_NOBITWISEANTICOLL)
			MI_QUIT=30,					// ===(MI_QUIT)
			MI_RECBUF_OVERFLOW=50,	// ===(MI_RECBUF_OVERFLOW)
			MI_SENDBYTENR=51,				// ===(MI_SENDBYTENR)
			MI_SENDBUF_OVERFLOW=53,	// ===(MI_SENDBUF_OVERFLOW)
			MI_BAUDRATE_NOT_SUPPORTED=54,// ===(MI_BAUDRATE_NOT_SUPPORTED)
			MI_SAME_BAUDRATE_REQUIRED=55,// ===(MI_SAME_BAUDRATE_REQUIRED)
			MI_WRONG_PARAMETER_VALUE=60,// ===(MI_WRONG_PARAMETER_VALUE)
			MI_BREAK=99,					// ===(MI_BREAK)
			MI_NY_IMPLEMENTED=100,// ===(MI_NY_IMPLEMENTED)
			MI_NO_MFRC=101,				// ===(MI_NO_MFRC)
			MI_MFRC_NOTAUTH=102,	// ===(MI_MFRC_NOTAUTH)
			MI_WRONG_DES_MODE=103,// ===(MI_WRONG_DES_MODE)
			MI_SAKERR = 70,
			MI_HOST_AUTH_FAILED=104,	// ===(MI_HOST_AUTH_FAILED)
			MI_WRONG_LOAD_MODE=106,	// ===(MI_WRONG_LOAD_MODE)
			MI_WRONG_DESKEY=107,	// ===(MI_WRONG_DESKEY)
			MI_MKLOAD_FAILED=108,	// ===(MI_MKLOAD_FAILED)
			MI_FIFOERR=109,				// ===(MI_FIFOERR)
			MI_WRONG_ADDR=110,		// ===(MI_WRONG_ADDR)
			MI_DESKEYLOAD_FAILED=111,// ===(MI_DESKEYLOAD_FAILED)
			MI_WRONG_SEL_CNT=114,	// ===(MI_WRONG_SEL_CNT)
			MI_WRONG_TEST_MODE=117,// ===(MI_WRONG_TEST_MODE)
			MI_TEST_FAILED=118,		// ===(MI_TEST_FAILED)
			MI_TOC_ERROR=119,			// ===(MI_TOC_ERROR)
			MI_COMM_ABORT=120,		// ===(MI_COMM_ABORT)
			MI_INVALID_BASE=121,	// ===(MI_INVALID_BASE)
			MI_MFRC_RESET=122,		// ===(MI_MFRC_RESET)
			MI_WRONG_VALUE=123,		// ===(MI_WRONG_VALUE)
		  MI_VALERR=124		// ===(MI_VALERR)
		};

    /// <summary>
    /// Control codes for RfidCard.IOControl. ReadCard carries a request and reply, and Turn_OFF
    /// carries no buffers.
    /// </summary>
    public enum IOCtrl {
			ReadCard=1,
			Turn_OFF=2,
		};
		/// <summary>
		/// Kind of job. Job keeps the one passed to DoJob, while JobStep can be switched to
		/// ReadBlock or WriteBlock partway through a card pass.
		/// </summary>
		public enum JobMode {
			GetCardNo=0,
			ReadBlock=1,
			WriteBlock=2,
			InitValue=3,
			IncValue=4,
			DecValue=5,
			AccessMode=6,
		};
		/// <summary>
		/// States of RFIDMain's loop. Idle means no job thread is running, and DoJob checks it to
		/// decide whether to abort an old thread.
		/// </summary>
		public enum JobStatus {
			Done=0,
			Bad=1,
			Start=2,
			WaitCard=3,
			DetectCard=4,
			Idle=5,
			WaitCardLeave=6,
			Auth=7,
			AuthOK=8,
			Transfer=9,
			GetValue=10,
			GetRight=11,
		};

    public enum AccessRight {
      Never=0,
      KeyA=1,
      KeyB=2,
      KeyAorB=3,
    };
    public enum CardResult {
      OK=0,
      BAD=1,
      ValueBlockBad=2,
      TimeOut=3,
    };
    public enum BlockReadMode {
      Value=0,
      Data=1,
    }
    /// <summary>
    /// Six 0xff bytes, stored for callers to pass to SelectKey or SetAccessBlockKey.
    /// </summary>
    public readonly byte[] InitKey;
    /// <summary>
    /// Eight rows, indexed 0 to 7 by the trailing comments, each holding four AccessRight entries.
    /// </summary>
    public readonly AccessRight[,] RightTbl;

    private bool DebugMode = false;

    private byte SectorNo;
    private byte BlockNo;
    private int BlockAddr;

    private KeyType keytype;
    private byte[] key;
    /// <summary>
    /// Request layout: [0]=0, [1]=command, [2]=data length, [3..] data.
    /// </summary>
    private byte[] inBuf = new byte[DataLen];
    /// <summary>
    /// Reply layout as read here: [1]=status, [2]=data length, [3..] data. It is overwritten by
    /// every Command, including the polling in WaitCardLeave.
    /// </summary>
    private byte[] OutBuf = new byte[DataLen];
    private int rsize;

		private Device RfidCard = new Device("RID1:", 0u);
		private Thread thdRFID;

		/// <summary>
		/// Read and written by both the job thread and the caller's thread (DoJob, Abort,
		/// ChangeWorkMode) without locking.
		/// </summary>
		private JobStatus WorkStep = JobStatus.Idle;
		private JobMode JobStep;
    /// <summary>
    /// DoJob sets this once per job, and the Start state copies it back into JobStep for every new
    /// card pass.
    /// </summary>
    private JobMode Job;

    private byte[] TagType;
    private string CardNo;
    private string CardType;
    /// <summary>
    /// Card serial from anticollision, at least 4 bytes. mifs_select sends its first 4 bytes, and
    /// ReadCardNoA turns them into CardNo.
    /// </summary>
    private byte[] SNR;
    private byte CardSize;

    private bool IsOpen = false;
		private bool LoopMode = false;
		private byte[] WriteBuffer = new byte[16];
		/// <summary>
		/// Amount for increment or decrement. It is sent as 4 bytes and also added to or subtracted
		/// from the old value to report NewValue.
		/// </summary>
		private uint value;

    /// <summary>
    /// Milliseconds from first seeing a new card until TimeOutProc sets TimeOut.
    /// </summary>
    public int MaxOperationTime=2000;
		private bool TimeOut = false;
		private System.Threading.Timer tmr;

    /// <summary>
    /// Raised on the job thread after a successful write, read or transfer. Handlers that touch
    /// controls must marshal to the UI thread themselves.
    /// </summary>
    public event EventHandler OnReadDone;

    /// <summary>
    /// Arrays passed as they stand to Buzzer.SoundOut on success, on readiness for a card, and on
    /// failure.
    /// </summary>
    public ushort[] SoundOK = { 1, 2600, 100, 40 };  //BELL
    public ushort[] RFIDReady = { 2, 2000, 60, 40, 1, 3000, 200, 40 };  //BELL
    public ushort[] SoundBad = { 3, 4000, 100, 40 }; //BELL

    private TextBox tbLog = null;

    public BlockReadMode ReadMode = BlockReadMode.Value;

    /// <summary>
    /// Fills the 16-byte block that an AccessMode job writes to the sector's last block: a goes to
    /// bytes 0-5 and b to bytes 10-15. Bytes 6-9 come later from MakeAccessBlock using mode's bits
    /// 0, 1 and 2. When dk is true, MakeAccessBlock also clears one more bit.
    /// </summary>
    public void SetAccessBlockKey(byte[] a, byte[] b, byte mode, bool dk) {
      Array.Copy(a, 0, AccessBlock, 0, 6);
      Array.Copy(b, 0, AccessBlock, 10, 6);
      AccessMode = mode;
      UseDefaultKey = dk;
    }
    /// <summary>
    /// Value parsed from the block. For inc or dec jobs it is first computed from the old value,
    /// then overwritten by the read that follows the transfer.
    /// </summary>
    private int p_NewValue = 0;
    private bool GotOldValue=false;
    private int p_OldValue = 0;
    
    private CardResult p_CardResult;

    public int OldValue {
      get { return p_OldValue; }
    }
    public int NewValue {
      get { return p_NewValue; }
    }
    public CardResult Result {
      get { return p_CardResult; }
    }

    private bool p_GotAccess = false;
    private byte[] AccessBlock = new byte[16];
		private byte AccessMode;
  	private bool UseDefaultKey;
    /// <summary>
    /// The timer is created stopped and is only armed from ReadCardNoA. tb may be null, in which
    /// case ShowLog does nothing.
    /// </summary>
    public RFIDDriver(TextBox tb)
		{
      InitKey = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
      RightTbl = new AccessRight[,] {
        {AccessRight.KeyAorB,AccessRight.KeyAorB,AccessRight.KeyAorB,AccessRight.KeyAorB }, //0
        {AccessRight.KeyAorB,AccessRight.KeyB,AccessRight.Never,AccessRight.Never }, //1
        {AccessRight.KeyAorB,AccessRight.Never,AccessRight.Never,AccessRight.Never }, //2
        {AccessRight.KeyAorB,AccessRight.KeyB,AccessRight.KeyB,AccessRight.KeyAorB }, //3
        {AccessRight.KeyAorB,AccessRight.Never,AccessRight.Never,AccessRight.KeyAorB }, //4
        {AccessRight.KeyB,AccessRight.Never,AccessRight.Never,AccessRight.Never }, //5
        {AccessRight.KeyB,AccessRight.KeyB,AccessRight.Never,AccessRight.Never }, //6
        {AccessRight.Never,AccessRight.Never,AccessRight.Never,AccessRight.Never } //7
      };
      tbLog = tb;
			ShowLog("Quanotra RFID Card Demo v1.000a\r\nCopyright © 2012 all right reserved\r\nDesigned by Alex Doe\r\n");

			// The timer is created stopped. TimeOutProc stops it again and sets the flag
			// that RFIDMain polls.
			tmr = new System.Threading.Timer(new TimerCallback(TimeOutProc), null, Timeout.Infinite, Timeout.Infinite);
		}

		public void SetLoopMode(bool loop) {
			LoopMode = loop;
		}

		/// <summary>
		/// Runs on a thread-pool thread. Stopping the timer first keeps a one-shot alarm from
		/// firing again, and RFIDMain only sees the flag on its next loop turn.
		/// </summary>
		void TimeOutProc(object state) {
			tmr.Change(Timeout.Infinite, Timeout.Infinite);
			TimeOut = true;
		}
    public void SetBlockReadMode(BlockReadMode mode) {
      ReadMode = mode;
    }

    public void SetDebugMode(bool on)
    {
      DebugMode = on;
    }

    /// <summary>
    /// Formats the data bytes of the last reply as hex, using the length byte in OutBuf[2].
    /// </summary>
    public string GetHexData() {
      return CovTool.HexString(OutBuf, 3, OutBuf[2]);
    }

    /// <summary>
    /// Returns a copy of the last reply's 16 data bytes, or null when the reply length is not 16,
    /// so it is only meaningful right after a block read.
    /// </summary>
    public byte[] GetRead() {
      byte[] b = new byte[16];
      if (OutBuf[2] != 16) {
        return null;
      }
      Array.Copy(OutBuf, 3, b, 0, 16);
      return b;
    }

		public void PutValue(uint val) {
			value = val;
		}

		/// <summary>
		/// Any length other than 16 is rejected and leaves the previous WriteBuffer contents in
		/// place.
		/// </summary>
		public bool PutWriteData(byte[] buf) {
			if (buf.Length != 16) {
				ShowLog("Error! Put data to buffer length <> 16\r\n");
				return false;
			}
			Array.Copy(buf, WriteBuffer, 16);
			return true;
		}
    public bool Open()
    {
			IsOpen = RfidCard.Open();
      return IsOpen;
    }

    /// <summary>
    /// Stores the key by reference and reports whether it is 6 bytes long. Mifs_AuthKey reads
    /// exactly 6 bytes from it.
    /// </summary>
    public bool SelectKey(KeyType kt, byte[] k)
    {
			keytype = kt;
			key = k;
			return key.Length==6;
    }

    /// <summary>
    /// Accepts sectors 0-15 and blocks 0-3, except sector 0 block 0. The absolute block is s*4+b,
    /// so sector 2 block 1 gives address 9.
    /// </summary>
    public bool SelectPos(byte s, byte b)
    {
      if (s < 0 || s > 15)
        return false;
      if (b < 0 || b > 3)
        return false;
      if (s == 0 && b == 0)
        return false;
      SectorNo = s;
      BlockNo = b;
      BlockAddr = s * 4 + b;
      return true;
    }

    /// <summary>
    /// An unfinished job is aborted before a new thread starts. mode is normally Start, which
    /// resets the per-pass state. Entering at a later state skips that reset.
    /// </summary>
    public bool DoJob(JobStatus mode, JobMode type)
    {
      if (WorkStep != JobStatus.Idle) {
        ShowDebug("Kill Old RFID Job\r\n");
        Abort();
      }
      thdRFID = new Thread(new ThreadStart(RFIDMain));
      WorkStep = mode;
      Job = JobStep = type;
      thdRFID.Start();
      return true;
    }

    /// <summary>
    /// The 100 ms sleep gives the aborted thread time to stop before the reader field is switched
    /// off with TurnOff.
    /// </summary>
    private void Abort()
    {
      if (thdRFID != null) {
        thdRFID.Abort();
        Thread.Sleep(100);
        WorkStep = JobStatus.Idle;
				thdRFID = null;
				TurnOff();
        ShowLog("RFID.Abort()\r\n");
      }
    }
    public void Close()
    {
      if(IsOpen)
      {
        Abort();
        RfidCard.Close();
      }
    }

    /// <summary>
    /// Only jobs that touch a block go on to authentication. GetCardNo never arrives here, and
    /// InitValue lands in Bad.
    /// </summary>
    private void DetectCard()
    {
      switch (JobStep) {
        case JobMode.ReadBlock:
        case JobMode.WriteBlock:
        case JobMode.IncValue:
        case JobMode.DecValue:
        case JobMode.AccessMode:
          WorkStep = JobStatus.Auth;
          break;
        default:
          WorkStep = JobStatus.Bad;
          break;
      }
    }
    /// <summary>
    /// Authenticates the sector holding BlockAddr, whose address Mifs_AuthKey divides by 4. A false
    /// return sends the loop back to WaitCard.
    /// </summary>
    private bool CardAuth()
    {
      RetCode rc;
      rc = Mifs_AuthKey(keytype, BlockAddr, key);
      if (rc != RetCode.MI_OK) {
        ShowDebug("Card Authentication fail!\r\nreturn code : " + rc.ToString() + "\r\n");
        return false;
      }
      ShowDebug("Card authentication OK!\r\n");
      return true;
    }
    /// <summary>
    /// Either performs the block command or redirects WorkStep to a preparatory state (GetValue,
    /// GetRight) and returns true. A false return makes RFIDMain go back to WaitCard and repeat the
    /// whole select and authenticate sequence.
    /// </summary>
    private bool CardOperation()
    {
      bool bRet = false;
      RetCode rc;
  
      switch (JobStep) {
        case JobMode.AccessMode:
          // The access rights are read once per card pass. After ReadRight sets p_GotAccess,
          // JobStep becomes WriteBlock, so this case is not reached again until Start clears the
          // flag and sets JobStep back.
          if (!p_GotAccess)
          {
            WorkStep = JobStatus.GetRight;
            bRet = true;
          }
          break;
        case JobMode.IncValue:
          // The old value is read first (GetValue returns here with GotOldValue set), so OldValue
          // and the reported NewValue refer to this same card pass.
          if(!GotOldValue)
          {
            WorkStep = JobStatus.GetValue;
            return true;
          }
          rc = Mifs_IncValue(BlockAddr);
          if (rc != RetCode.MI_OK) {
            ShowDebug("Inc Value Error! return code " + rc.ToString() + "\r\n");
            return false;
          }
          ShowDebug("Card Inc Value command done!\r\n");
          // Increment alone does not store the result in the block. The Transfer state commits it
          // to BlockAddr.
          WorkStep = JobStatus.Transfer;
          bRet = true;
          break;
        case JobMode.DecValue:
          if (!GotOldValue)
          {
            WorkStep = JobStatus.GetValue;
            return true;
          }
          rc = Mifs_DecValue(BlockAddr);
          if (rc != RetCode.MI_OK) {
            ShowDebug("Dec Value Error! return code " + rc.ToString() + "\r\n");
            return false;
          }
          ShowDebug("Card Dec Value command done!\r\n");
          WorkStep = JobStatus.Transfer;
          bRet = true;
          break;
        case JobMode.WriteBlock:
          rc = Mifs_Write(BlockAddr);
          if (rc != RetCode.MI_OK) {
            ShowDebug("Write Error! return code " + rc.ToString() + "\r\n");
            return false;
          }
          ShowLog("Card Write OK!\r\n");
          WorkStep = JobStatus.Done;
          if (OnReadDone != null) OnReadDone(this, null);
          return true;
        case JobMode.ReadBlock:
          // After a transfer, JobStep is ReadBlock, so this read refreshes NewValue with what the
          // card actually holds.
          bRet = ReadCard(ref p_NewValue);
          if (bRet) {
            ShowLog("Card Read OK! Sector:"+SectorNo+" Block:"+BlockNo+"\r\n");
            WorkStep = JobStatus.Done;
            if (OnReadDone != null) OnReadDone(this, null);
          }
          return bRet;
      }
      return bRet;
    }

    public void ChangeWorkMode(JobStatus js) {
      WorkStep = js;
    }

    /// <summary>
    /// Returns true whenever the read command succeeds. A value block that fails CovTool.GetValue
    /// only sets Result to ValueBlockBad and logs an error. In Data mode no parsing is done.
    /// </summary>
    private bool ReadCard(ref int val)
    {
      RetCode rc;
      rc = Mifs_Read(BlockAddr);
      if (rc != RetCode.MI_OK) {
        ShowDebug("Read Error! return code " + rc.ToString() + "\r\n");
        return false;
      }
      if (ReadMode == BlockReadMode.Value) {
        byte[] b = GetRead();
        if (b != null) {
          val = 0;
          if (CovTool.GetValue(SectorNo, BlockNo, ref val, b)) {
            ShowDebug("Read value is "+val+"\r\n");
          }
          else
          {
            b = null;
          }
        }
        if (b == null)
        {
          ShowLog("Read Value Block Error!\r\nThis Block is not Value Block,\r\nor this Value Block is bad\r\n");
          p_CardResult = CardResult.ValueBlockBad;
        }
      }
      return true;
    }
    /// <summary>
    /// Builds the four access-condition bytes from the trailer just read (reply bytes 9-12 are
    /// trailer bytes 6-9). The high nibble of b[1] and both nibbles of b[2] hold one bit per block,
    /// and ix selects the target block's bit.
    /// </summary>
    private void MakeAccessBlock()
    {
      byte[] b = new byte[4];
      byte ix;
      Array.Copy(OutBuf, 9, b, 0, 4);
      // For BlockNo 1, ix=0x20 for the high-nibble bits, and after the shift below ix=0x02 for the
      // low nibble of b[2].
      ix=(byte)(0x10 << (BlockNo & 0x03));
      if((AccessMode & 0x01)==0)
        b[1] &= (byte)~ix;
      else
        b[1] |= ix;
      if((AccessMode & 0x04)==0)
        b[2] &= (byte)~ix;
      else
        b[2] |= ix;
      ix >>= 4;
      if((AccessMode & 0x02)==0)
        b[2] &= (byte)~ix;
      else
        b[2] |= ix;
      // These fixed settings always apply to the sector's last block: its bits in b[2]'s two
      // nibbles are set and its bit in b[1]'s high nibble is cleared. UseDefaultKey then clears
      // bit 3 of b[2] again.
      b[2] |= 0x88;
      b[1] &= 0x7f;
      if (UseDefaultKey) b[2] &= 0xf7;
      // Rebuilds the complement nibbles from the final bits: b[0] gets the inverted low nibble of
      // b[2] on top and the inverted high nibble of b[1] below, and b[1]'s low nibble gets the
      // inverted high nibble of b[2].
      b[0] = (byte)((~b[2] << 4) | (((b[1]) ^ 0xf0) >> 4));
      b[1] = (byte)((b[1] & 0xf0) | (((b[2]) ^ 0xf0) >> 4));
      Array.Copy(b, 0, AccessBlock, 6, 4);
    }
    /// <summary>
    /// Reads the sector's last block and prepares AccessBlock from it, then turns the job into a
    /// write of that block.
    /// </summary>
    private bool ReadRight()
    {
      RetCode rc;
      // Moves BlockAddr to the sector's last block until the next Start. The WriteBlock step
      // that follows writes AccessBlock to that same block.
      BlockAddr |= 3;
      rc = Mifs_Read(BlockAddr|3);
      if (rc != RetCode.MI_OK) {
        ShowDebug("Read Error! return code " + rc.ToString() + "\r\n");
        return false;
      }
      p_GotAccess = true;
      MakeAccessBlock();
      JobStep = JobMode.WriteBlock;
      return true;
    }

    /// <summary>
    /// Commits the pending increment or decrement to BlockAddr, then sends the loop back to AuthOK
    /// with a ReadBlock step to read the result.
    /// </summary>
    private bool TransferCard()
    {
      RetCode rc;
      rc = Mifs_Transfer(BlockAddr);
      if (rc != RetCode.MI_OK) {
        ShowDebug("Card Transfer Error! return code " + rc.ToString() + "\r\n");
        return false;
      }
      ShowLog("Card Transfer OK!\r\n");
      JobStep = JobMode.ReadBlock;
			WorkStep = JobStatus.AuthOK;
			return true;
    }
	/// <summary>
	/// Loop body of the job thread. It re-reads WorkStep every turn, so each case only sets the
	/// next state. The loop ends when bQuit is set, or on timeout when LoopMode is off.
	/// </summary>
	private void RFIDMain() {
	  bool bQuit = false;
	  RetCode rc;
	  JobStatus js;
	  int i;

	  TimeOut=false;
    bool Success = false;
	  while (!bQuit) {
        // Checked before the state switch. Success is set only after a transfer, so a read or
        // write job that reaches the timeout is reported as TimeOut even after OnReadDone fired.
        // When LoopMode is on, a new pass starts.
        if (TimeOut) {
          if (Success)
          {
            p_CardResult = CardResult.OK;
            ShowLog("Card access Ok!\r\n");
            Buzzer.SoundOut(SoundOK);
          }
          else
          {
            p_CardResult = CardResult.TimeOut;
            ShowLog("Card access time out!\r\n");
            Buzzer.SoundOut(SoundBad);
          }
          if (LoopMode==false) {
            break;
          }
            else
          {
            WorkStep=JobStatus.Start;
          }
        }
		    js=WorkStep;
			switch (js) {
			// With LoopMode on, the same card must be removed before Start waits for the next one.
			case JobStatus.Done:
				Buzzer.SoundOut(SoundOK);
				if (LoopMode) {
					WorkStep = JobStatus.WaitCardLeave;
				} else {
					bQuit = true;
				}
				continue;
			case JobStatus.Bad:
                // A transfer already went through, so the pass still ends as Done.
                if (Success)
                {
                  WorkStep = JobStatus.Done;
                  continue;
                }
				ShowLog("Card Access Error!\r\n");
				Buzzer.SoundOut(SoundBad);
                p_CardResult = CardResult.BAD;
				if (LoopMode) {
					WorkStep = JobStatus.Start;
				} else {
					bQuit = true;
				}
				break;
			case JobStatus.Start:
                CardNo = "";
                // Each card pass starts the job afresh: an inc, dec or access-rights pass turned
                // JobStep into a read or write, and ReadRight moved BlockAddr to the trailer.
                JobStep = Job;
                BlockAddr = SectorNo * 4 + BlockNo;
				ShowLog(
					"Job Mode : "+JobStep.ToString()+"\r\n"
					+"Card authentication use "+keytype.ToString()+"\r\n"
					+"Access Sector:"+SectorNo+" Block:"+BlockNo+"\r\n"
					+keytype.ToString()+": ["+CovTool.HexString(key, 0, 6)+"]\r\n"
					+"Waiting for Card....\r\n"
					);
				tmr.Change(Timeout.Infinite, Timeout.Infinite);
				TimeOut=false;
				Buzzer.SoundOut(RFIDReady);
				WorkStep = JobStatus.WaitCard;
                Success = false;
                GotOldValue = false;
				p_GotAccess=false;
                p_CardResult = CardResult.OK;
				break;
			case JobStatus.WaitCard:
				// Polls until a card answers. Failures just repeat this state. The timeout timer
				// only starts counting once ReadCardNoA sees a new card number.
				rc=ReadCardNoA();
				if (rc!=RetCode.MI_OK) {
					break;
				}
				if (JobStep == JobMode.GetCardNo) {
					WorkStep = JobStatus.WaitCardLeave;
				Buzzer.SoundOut(SoundOK);
				} else {
					WorkStep = JobStatus.DetectCard;
				}
				break;
			case JobStatus.DetectCard:
				// The selected card's first 4 SNR bytes come from the anticollision in
				// ReadCardNoA.
				rc=mifs_select();
				if (rc!=RetCode.MI_OK) {
					ShowDebug("Select Card Fail\r\n");
					WorkStep = JobStatus.WaitCard;
					break;
				}
				ShowDebug("Select Card OK!\r\n");
				DetectCard();
				break;
			case JobStatus.Auth:
				if (CardAuth()) {
					WorkStep = JobStatus.AuthOK;
				} else {
					ShowDebug("Waiting for Card\r\n");
					WorkStep = JobStatus.WaitCard;
				}
				break;
			case JobStatus.AuthOK:
				if (!CardOperation()) {
					ShowDebug("Card Operation Again!\r\n");
					WorkStep = JobStatus.WaitCard;
				}
				break;
            case JobStatus.GetValue:
                // On success the loop returns to AuthOK, and CardOperation now takes the inc or
                // dec branch because GotOldValue is true.
                if (ReadCard(ref p_OldValue))
                {
                  ShowLog("Card old value is " + p_OldValue + "\r\n");
                  GotOldValue=true;
                  WorkStep = JobStatus.AuthOK;
                  break;
                }
                WorkStep=JobStatus.Auth;
                break;
		    case JobStatus.GetRight:
                if (ReadRight())
                {
                  WorkStep = JobStatus.AuthOK;
                }
                else
                  WorkStep=JobStatus.Auth;
                break;
            case JobStatus.Transfer:
				if (!TransferCard()) {
					ShowDebug("Card Transfer Again!\r\n");
					WorkStep = JobStatus.AuthOK;
                    break;
				}
                Success = true;
                // Reported arithmetically from OldValue and value, using int, so a uint value
                // above int.MaxValue turns negative.
                switch(Job) {
                  case JobMode.DecValue:
                    p_NewValue = p_OldValue -(int)value;
                    break;
                  case JobMode.IncValue:
                    p_NewValue = p_OldValue + (int)value;
                    break;
                }
                ShowLog("Transfer Value is from " + p_OldValue + " to " + p_NewValue + "\r\n");
                if (OnReadDone != null) OnReadDone(this, null);
                break;
			case JobStatus.WaitCardLeave:
				// i is reset to -1 whenever the card still answers, so the loop only exits after 5
				// failed polls in a row. This blocks the thread until the card is gone.
				for (i=0; i<5; i++) {
					rc=ReadCardNoA();
					if (rc==RetCode.MI_OK) {
						i=-1;
					}
				}
				ShowLog("RFID Card Leave!\r\n");
				TimeOut=false;
				if (LoopMode) {
					WorkStep=JobStatus.Start;
					break;
				}
				bQuit=true;
				break;
			default:
				ShowLog("Unknow Work Status : "+(int)WorkStep+"\r\n");
				if (LoopMode) {
					WorkStep = JobStatus.Start;
				} else {
					bQuit = true;
				}
				break;
			}
		}
		TurnOff();
		ShowLog("RFID Thread End\r\n");
		WorkStep=JobStatus.Idle;
		// A DoJob that came in after the line above has put its own thread here already.
		Interlocked.CompareExchange(ref thdRFID, null, Thread.CurrentThread);
	}

    /// <summary>
    /// Sends one request and returns the reader's status byte. The reply stays in OutBuf for the
    /// caller to unpack. buf may be null only when len is 0.
    /// </summary>
    public RetCode Command(CommandCode code, byte len, byte[] buf) {
      inBuf[0] = 0;
  	  inBuf[1] = (byte)code;
      inBuf[2] = len;
      // 22 is the most that fits after the 3-byte header in the 26-byte buffer. By this point the
      // header bytes have already been written.
      if (len > 22) {
			return RetCode.MI_BYTECOUNTERR;
      }
      for (int i = 0; i < len; i++) inBuf[3 + i] = buf[i];
        rsize = 0;
        RfidCard.IOControl((int)IOCtrl.ReadCard, inBuf, DataLen, OutBuf, DataLen, ref rsize);

        return (RetCode)OutBuf[1];
    }

    public void TurnOff() {
        rsize = 0;
        RfidCard.IOControl((int)IOCtrl.Turn_OFF, null, 0, null, 0, ref rsize);
    }

    /// <summary>
    /// Configures the reader, then queries it. The reply bytes give a 5-byte product code at offset
    /// 3, the serial from offset 8, and a version byte at 12 split into nibbles, so 0x12 becomes
    /// "Ver:1.2".
    /// </summary>
    public bool GetInfo(ref int SerialNo, ref string ProductClassCode, ref string DriverVersion)
    {
      bool bRet = mifs_set_config() == RetCode.MI_OK;
      if (bRet) {
        bRet = Command(CommandCode.GetInfo, 0, null) == RetCode.MI_OK;
        if (bRet) {
					ProductClassCode = CovTool.HexString(OutBuf, 3, 5);
					SerialNo = CovTool.toInt(OutBuf, 8);
					DriverVersion = "Ver:" + (OutBuf[12] >> 4) + "." + (OutBuf[12] & 0x0f);
        }
      }
      return bRet;
    }

    private delegate void TextCallBack(string msg);

    /// <summary>
    /// Called from the job thread too. In that case it re-invokes itself synchronously on the
    /// TextBox's UI thread, then appends msg at the end and scrolls to it.
    /// </summary>
    public void ShowLog(string msg)
    {
      if (tbLog != null) {
        if (tbLog.InvokeRequired) {
          TextCallBack tcb = new TextCallBack(ShowLog);
          tbLog.Invoke(tcb, new Object[] { msg });
        }
        else {
          tbLog.Select(tbLog.TextLength,0);
          tbLog.SelectedText=msg;
          tbLog.Select(tbLog.TextLength,0);
          tbLog.ScrollToCaret();
        }
      }
    }
    public void ShowDebug(string msg)
    {
      if (!DebugMode) return;
      ShowLog(msg);
    }
    private RetCode mifs_set_config()
    {
      return Command(CommandCode.Config, 0, null);
    }


    /// <summary>
    /// Copies the serial from the reply. When the reply reports fewer than 4 bytes, 4 are still
    /// copied, so later SNR[0..3] accesses stay in range.
    /// </summary>
    private RetCode mifs_Anticoll2(byte Bcnt)
    {

      RetCode status;
      byte[] anticollData = new byte[1];
      anticollData[0] = Bcnt;
      status = Command(CommandCode.Anticoll2, 1, anticollData);
      if (status == RetCode.MI_OK) {
        int count = OutBuf[2];
        if (count < 4) count = 4;
        SNR = new byte[count];
        for (int i = 0; i < count; i++)
          SNR[i] = OutBuf[3 + i];
      }
      return status;
    }
    /// <summary>
    /// Keeps the reply bytes in TagType, and ReadCardNoA uses bytes 0 and 1 to name the card type.
    /// </summary>
    private RetCode mifs_request(byte mode)
    {
      RetCode status;
      byte[] reqData = new byte[1];
      reqData[0] = mode;
      status = Command(CommandCode.Request, 1, reqData);
      if (status == RetCode.MI_OK) {
        int count = OutBuf[2];
        TagType = new byte[count];
        for (int i = 0; i < count; i++)
          TagType[i] = OutBuf[3 + i];
      }
      return status;
    }

    /// <summary>
    /// Runs configure, request and anticollision in order. Any failure returns that status
    /// unchanged.
    /// </summary>
    private RetCode ReadCardNoA()
    {

      RetCode status;

      status = mifs_set_config();
      if (status != RetCode.MI_OK) {
        return status;
      }

      status = mifs_request(1);
      if (status != RetCode.MI_OK) {
        return status;
      }

      status = mifs_Anticoll2(0);
      if (status != RetCode.MI_OK) {
        return status;
      }

      string cno = "";
      for (int i = 0; i < 4; i++) cno+=SNR[i].ToString("X2");
      // The card is logged and the timeout timer is rearmed only for a different card number, or
      // the first one after Start clears CardNo. The same card read again leaves the countdown
      // running.
      if (CardNo.Length==0 || cno.CompareTo(CardNo)!=0) {
        CardNo="";
        for (int i = 0; i < 4; i++) CardNo+=SNR[i].ToString("X2");
        CardType="unknow";
        if(TagType[1]==0) {
          if(TagType[0]==0x04) CardType="S50";
          if(TagType[0]==0x02) CardType="S70";
        }
        ShowLog("Found "+CardType+" Card!\r\n"+"Card No :"+CardNo+"\r\nSize : 0x"+CardSize.ToString("X2")+"\r\n");
        TimeOut=false;
        // One-shot: the period of -1 disables repeating, so TimeOutProc fires once after
        // MaxOperationTime ms.
        tmr.Change(MaxOperationTime, -1);
      }
      return status;
    }

    /// <summary>
    /// Sends 8 bytes: key type, sector number (addr&gt;&gt;2, so address 9 gives sector 2) and the
    /// 6 key bytes.
    /// </summary>
    private RetCode Mifs_AuthKey(KeyType kt, int addr, byte[] key)
    {
      byte[] databuffer = new byte[8];

      databuffer[0] = (byte)kt;
      databuffer[1] = (byte)(addr >> 2);

      for (int i = 0; i < 6; i++) {
        databuffer[i + 2] = key[i];
      }
      return Command(CommandCode.AuthKey, 8, databuffer);
    }

    private RetCode Mifs_Read(int addr)
    {
      byte[] databuffer = new byte[1];

      databuffer[0] = (byte)addr;
      return Command(CommandCode.Read, 1, databuffer);
    }
 
    /// <summary>
    /// Sends 17 bytes: the address and then 16 data bytes. Data comes from AccessBlock when the job
    /// is AccessMode, otherwise from WriteBuffer.
    /// </summary>
    private RetCode Mifs_Write(int addr)
    {
    
      byte[] databuffer = new byte[0x11];

      databuffer[0] = (byte)addr;

      for (int i = 0; i < 16; i++) {
        if (Job == JobMode.AccessMode) {
          databuffer[i + 1] = AccessBlock[i];
        }
        else {
          databuffer[i + 1] = WriteBuffer[i];
        }
      }
      return Command(CommandCode.Write, 0x11, databuffer);
    }

    /// <summary>
    /// Sends the address followed by value, laid out by CovTool.UIntToByte starting at offset 1.
    /// </summary>
    private RetCode Mifs_IncValue(int addr)
    {
      byte[] databuffer = new byte[5];

      databuffer[0] = (byte)addr;
			CovTool.UIntToByte(value, databuffer, 1);
      return Command(CommandCode.Increment, 5, databuffer);
    }

    private RetCode Mifs_Transfer(int addr)
    {
      byte[] databuffer = new byte[1];

      databuffer[0] = (byte)addr;
      return Command(CommandCode.Transfer, 1, databuffer);
    }

    private RetCode Mifs_DecValue(int addr)
    {
      byte[] databuffer = new byte[5];

      databuffer[0] = (byte)addr;
      CovTool.UIntToByte(value, databuffer, 1);
      return Command(CommandCode.Decrement, 5, databuffer);
    }
    /// <summary>
    /// Sends the first 4 SNR bytes. CardSize is taken from the first reply data byte only on
    /// success.
    /// </summary>
    private RetCode mifs_select()
    {
      RetCode status = RetCode.MI_OK;
      status = Command(CommandCode.Select, 4, SNR);
      if (status == RetCode.MI_OK) {
        CardSize = OutBuf[3];
        ShowDebug("Card Size = "+CardSize+"\r\n");
      }
      return status;
    }
  }
}
