/*
 * Drives a demo form that works with three device channels: a 1-wire reader, a magnetic card
 * reader, and an RFID reader reached through rfidc. Two background threads poll the 1-wire and
 * magnetic devices and report through ShowLog, which hands each message to the UI thread. RFID
 * work runs on a third thread, executeproc, which loops on the shared ThreadNum field. Each card
 * button sets a step number from 1 to 8 and starts that thread if sThread is null. The thread runs
 * the step, then moves to 10 on success or, for some failures, 11, and both lead back to 0.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Demo
{
	/// <summary>
	/// Form1 Connector with rfid & iButton device, Provide demo code for initial, read,write rfid cards.
	/// </summary>
	public partial class Form1 : System.Windows.Forms.Form
	{
		private Thread sThread;

		private byte[]  Cardno = new byte[20];
		/// <summary>
		/// Written by the UI thread and read and reset by executeproc. 0 means idle, 1 to 8 select
		/// a card operation, and 10 and 11 end one.
		/// </summary>
		private byte    ThreadNum = 0;

		private des51   des = new des51();

		ulong ManaPsw;
		MagCardHeader magH;
		byte[] sCommPass= {0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00};	// communication password, set to the device's key
		byte[] Memno = new byte[40];
		/// <summary>
		/// Opsn and Money are passed as one-element arrays to the rfidc read and write calls.
		/// WriteCard_Click_1 and PublishUserCard_Click_1 set Money[0] before their steps.
		/// </summary>
		uint[] Opsn = new uint[1];
		uint[] Money = new uint[1];

		byte[] ecrflag = {0x11,0x22,0x33,0x44,0x55,0x66,0x77,0x88};
		byte[] pMemno = {0x12,0x34,0x56,0xFF,0xFF,0xFF,0xFF,0xFF};
		byte[] ManaMemno = {0x99,0x91,0x23,0x45,0x6F,0xFF,0xFF,0xFF};

		Device  iButton = new Device("HDQ1:", WINAPI.GENERIC_READ | WINAPI.GENERIC_WRITE);
		Device  MagCard = new Device("MAG1:", WINAPI.GENERIC_READ);

		Thread thd = null;
		Thread Magthd = null;
		bool Connect = false;
		/// <summary>
		/// Shared by ReadSerialNo and ShowData. Byte 1 is the family code, bytes 2 to 7 are the
		/// serial with byte 7 most significant, and byte 8 is the check byte.
		/// </summary>
		byte[] buf = new byte[9];
		byte[] MagData = new byte[1024];

		public Form1()
		{
			InitializeComponent();
		}

		private bool ReadSerialNo()	// read 1-wire device 64 bits number
		{
			buf[0] = 0x33;
			int r;

			// If all five reads come back short, the checks below still run on whatever buf
			// already holds.
			for(int i=0;i<5;i++)	// read device retry 5 times
			{
				r = iButton.Read(buf, 9);
				if(r == 9) break;
			} 

			int crc = 0xff;
			
			// If bytes 2 to 7 are all 0xFF, crc stays 0xFF and the read counts as no device, even
			// when the check byte matches.
			for(int i=7; i>1; i--)	// check whether all bytes are 0xFF
			{
				crc = crc & buf[i];
			}
			int chk = 0;
			for(int i=1; i<9; i++)	// 1-wire CRC (x^8+x^5+x^4+1) over family, serial and CRC gives 0
			{
				for(int b=0; b<8; b++)
					chk = (((chk ^ (buf[i] >> b)) & 1) != 0) ? (chk >> 1) ^ 0x8C : chk >> 1;
			}
			// True only when the serial is not all 0xFF and the check over bytes 1 to 8 ends at
			// zero.
			return (crc == 0xff || chk != 0) ? false : true;
		}

		private void ShowData()
		{
			// Builds the 48-bit serial from byte 7 down to byte 2. For example, bytes 7..2 of 00
			// 00 00 00 01 02 give 1*256+2 = 258.
			long data = 0;
			for(int i=7;i>1;i--) 
			{
				data = data*256 + buf[i];
			}
				
			// D15 pads to 15 digits, which is enough for the largest 48-bit value,
			// 281474976710655. So 258 prints as 000000000000258.
			string serialNo = data.ToString("D15");

			ShowLog("FAMILY CODE:" + buf[1].ToString() + "\r\n");	// Output result to TextBox
			ShowLog("Serial Number:" + serialNo + "\r\n");
		}
		
		private void Form1_Load(object sender, System.EventArgs e)
		{
			
			if(!iButton.Open()) 						// Open 1-wire Device
			{
				MessageBox.Show("Open iButton Device Error!");		// if error open device then exit
				Close();
				return;
			}
			else
				ShowLog("Open iButton Device OK!\r\n");			// else show message
				
				
			if(!MagCard.Open()) 						// Open Mag Card Device
			{
				MessageBox.Show("Open Mag Card Device Error!");		// if error open device then exit
				Close();
				return;
			}
			else
				ShowLog("Open Mag Card Device OK!\r\n");			// else show message

			if(!Buzzer.Open()) 						// Open Buzzer Device
			{
				MessageBox.Show("Open Buzzer Device Error!");		// if error open device then exit
				Close();
				return;
			} 
			else
				ShowLog("Open Buzzer Driver OK!\r\n");			// else show message
			
			// The polling threads start only after all three devices have opened, because any
			// failure above closes the form and returns first.
			Magthd = new Thread(new ThreadStart(MagProc));			// Create Mag Proc Thread
			Magthd.Start();

			thd = new Thread(new ThreadStart(iButtonProc));			// Create ibutton Proc Thread
			thd.Start();

			// Opens the RFID reader the same way the OpenDevice button does.
			Openport_Click(null,null);

		} 

		private void MagProc()	// Mag card proc, call by thread
		{
			bool running=true;
			while( running )
			{
				int length = MagCard.Read(MagData, MagData.Length);	// read mag device
				
				// A zero-length read means no swipe. magH is replaced on each swipe, and only its
				// Mag2 text is logged.
				if( length != 0 )
				{
					magH = new MagCardHeader(MagData);	// read text to structure
					ShowLog( magH.Mag2+"\r\n");			// Output Text
				}
				Thread.Sleep(100); 
			}
		}

		private void iButtonProc()	// ibutton proc, call by thread, check lift device
		{
			while(true)	
			{
				bool read_ok = ReadSerialNo();

				// Connect holds the last state, so only changes are logged: the serial when a
				// device appears and a message when it goes.
				if(Connect)
				{
					if(read_ok == false)				// check now state
					{
						ShowLog("iButton disconnect...!\r\n");	
						Connect = false;
					}
				}
				else
				{
					if( read_ok == true) 
					{
						ShowData();			// show device serial code
						Connect = true;
					}
				}	 
				System.Threading.Thread.Sleep(50);
			}
		}

		delegate void TextCallBack(string msg); 		// Showlog Delegate Declare
	
		public void ShowLog(string msg) 			// Show Log Message
		{
			// ShowLog is called from the polling and card threads. Invoke runs it again on the UI
			// thread and waits for it, so log lines keep their order.
			if(this.tbLog.InvokeRequired) 			// if Thread call
			{ 
				TextCallBack d = new TextCallBack(ShowLog);
				this.Invoke(d, new object[] {msg});
			} 
			else 						// direct call
			{
				tbLog.Text+=msg; 	
			} 
		} 

		
		private void btExit_Click(object sender, System.EventArgs e) 	// Exit Program, Close All Device
		{ 
			// The card thread is aborted before the reader port closes, and the polling threads
			// before their devices close, so no thread uses a device after it is closed.
			ThreadNum = 0;
			if(sThread!=null)
				sThread.Abort();		// kill all thread

			if(rfidc.Active()) 
				rfidc.ClosePort();

			if(Magthd!=null)
				Magthd.Abort();

			if(thd!=null) 
				thd.Abort();

			iButton.Close();
			MagCard.Close();
			Buzzer.Close();
			
			this.Close();			// close program
		}

		private void btClearLog_Click(object sender, System.EventArgs e) 	// Clear Log
		{			
			tbLog.Text="";
		}

		private void Form1_Closed(object sender, System.EventArgs e)
		{
			if(sThread!=null)		// kill the card thread and close the reader, as Exit does
				sThread.Abort();
			if(rfidc.Active())
				rfidc.ClosePort();
 			if(thd!=null)			// kill thread
			{ 
 				thd.Abort(); 
 			}
 			if(Magthd!=null)		// kill thread
			{ 
				Magthd.Abort();
 			}
			// Waits 100 ms after the aborts before closing the devices the threads poll.
			Thread.Sleep(100);

			iButton.Close();		// close all device
			MagCard.Close();
			Buzzer.Close();
		}
		
		RfidUpperc  rfidc = new RfidUpperc();

		private void executeproc( )	// Rfid device work flow
		{ 
			int r = 0;
			int i;
			byte[] sAuthKey = new byte[8];
			string s;
			// Passed to Buzzer.SoundOut after each step that reaches 10.
			ushort[] tone = {1, 2600, 100, 40};

			// Loops until aborted. r keeps its value between passes, so the -1 check at the bottom
			// sees the last call made by any step.
			while (true) 
			{
				// If no card is found, ThreadNum stays 1 and the step repeats every 100 ms until
				// one is read. Steps 5 to 8 wait for a card the same way.
				if(ThreadNum==1)		// Read Card
				{
					r = rfidc.ReadCardNo(Cardno);
					if(r == 0)
					{
						s  = "";
						// Only the first 4 of the 20 Cardno bytes are shown, in hex. Bytes 12 34
						// 56 78 print as 12345678.
						for(i=0;i<4;i++)	
							s+=Cardno[i].ToString("X2");

						ShowLog("Card No." + s + "\r\n");
	
						// The auth block is 4 zero bytes followed by the first 4 card number
						// bytes, so card 12 34 56 78 gives 00 00 00 00 12 34 56 78. des.des_key
						// takes sCommPass and des.des_enc is applied to the block before it goes
						// to the reader. Steps 5 and 7 build the block the same way.
						des.des_key(des.dc,sCommPass);

						for(i=0;i<4;i++) sAuthKey[i] = 0;
						for(i=4;i<8;i++) sAuthKey[i] = Cardno[i-4];
						des.des_enc(des.dc,sAuthKey,1);

						ShowLog("start read...\r\n");
						r = rfidc.ReadCardAmountEcrflag(sAuthKey,Memno, Opsn, Money, ecrflag);
						if(r == 0) 
						{
							s  = "";
							// Each of the 40 bytes is printed in decimal with no separator, so
							// bytes 1, 2 and 0 print as 120.
							for(i=0;i<40;i++) 
								s+=Memno[i].ToString();
							ShowLog("Mem Card: " + s + "\r\n");
							ShowLog("Money: " + Money[0].ToString() + "\r\n");
							ThreadNum = 10;
						}
						else{
							ThreadNum = 11;
							ShowLog("Read Card Fail..." + r.ToString() + "\r\n ");
						}
					}
				}
					
				if(ThreadNum==2)		// Set CommPass
				{
					r = rfidc.quanotra_set_compsw(sCommPass);
					if(r == 0) 
					{
						ShowLog("Set_compsw ok \r\n ");
						ThreadNum = 10;
					}
					else{
						ShowLog("Set_compsw fail " + r.ToString() + "\r\n ");
						ThreadNum = 11;
					}
				}
					
				if(ThreadNum==3)		// Write Card
				{ 
					r = rfidc.WriteCard(Money); 
					if (r == 0)	
					{ 
						ShowLog("WriteCard Ok...\r\n "); 
						ThreadNum = 10;
					} 
					else
					{ 
						ShowLog("WriteCard Fail..." + r.ToString() + "\r\n "); 
						ThreadNum = 11;
					} 
				} 
					
				if(ThreadNum==4) 	// Read ManaCard
				{ 
					r = rfidc.ReadManaCard(ManaPsw); 
					if (r == 0)	
					{ 
						ShowLog("read man card ok...\r\n "); 
						ThreadNum = 10;
					} 
					else
					{ 
						ShowLog("Fail re:" + r.ToString() + "\r\n "); 
						ThreadNum = 11;
					} 
				} 

				 
				if(ThreadNum==5) 	// Initialize User Card
				{
					r = rfidc.ReadCardNo(Cardno);
					if(r == 0)
					{
						s  = "";
						for(i=0;i<4;i++)	
							s+=Cardno[i].ToString("X2");

						ShowLog("Card No." + s + "\r\n");

						des.des_key(des.dc,sCommPass);

						for(i=0;i<4;i++) sAuthKey[i] = 0;
						for(i=4;i<8;i++) sAuthKey[i] = Cardno[i-4];
						des.des_enc(des.dc,sAuthKey,1);

						r = rfidc.InitializeCard(sAuthKey);
						if( r == 0 ) 
						{
							ShowLog("Initialize User Card ok!\r\n");
							ThreadNum = 10;
						}
						else
						{
							ShowLog("Initialize User Card fail!\r\n");
							ThreadNum = 11;
						}
					}
				}
					
				if(ThreadNum==6) 	// Initialize Mana Card
				{
					r = rfidc.ReadCardNo(Cardno);
					if(r == 0)
					{
						s  = "";
						for(i=0;i<4;i++)	
							s+=Cardno[i].ToString("X2");

						ShowLog("Card No." + s + "\r\n");

						// Steps 6 and 8 set ManaPsw to a fixed value, replacing any value parsed
						// by ReadManaCard_Click_1. If the card call fails, ThreadNum stays set and
						// the step repeats.
						ManaPsw = 0x6E;
						r = rfidc.InitialManaCard(ManaPsw);
						if(r == 0) 
						{
							ShowLog("InitialManaCard ok!\r\n");
							ThreadNum = 10;
						}
					}
				}
					
				if(ThreadNum==7) 	// Publish User Card
				{
					r = rfidc.ReadCardNo(Cardno);
					if(r == 0) 
					{
						des.des_key(des.dc,sCommPass);

						for(i=0;i<4;i++) sAuthKey[i] = 0;
						for(i=4;i<8;i++) sAuthKey[i] = Cardno[i-4];
						des.des_enc(des.dc,sAuthKey,1);

 						r=rfidc.PublishCardEcrflag(sAuthKey,Memno,ecrflag);
						if(r == 0) 
						{
							ShowLog("Publish User Card ok!\r\n");
							ThreadNum = 10;
						}
					}
				}
					
				if(ThreadNum==8) 	// Publish Mana Card
				{
					r = rfidc.ReadCardNo(Cardno);
					if(r == 0) 
					{
						ManaPsw = 0x6E;
						r = rfidc.PublishManaCard(ManaPsw,ManaMemno);
						if(r == 0) 
						{
							ShowLog("PublishManaCard ok!\r\n");
							ThreadNum = 10;
						}
					}
				}
				// 10 is success, which returns to idle with one beep. 11 is failure, which returns
				// to idle with no beep.
				if(ThreadNum == 10)
				{
					ThreadNum = 0;
					Buzzer.SoundOut(tone);
				}

				if(ThreadNum == 11)
				{
					ThreadNum = 0;
				}
 
				// A -1 from any call ends the worker. sThread is cleared before the abort.
				if(r==-1)
				{ 
					ShowLog("exit thread!\r\n");
					sThread = null;		// the next button starts a new one
					Thread.CurrentThread.Abort();
				}
				System.Threading.Thread.Sleep(100);
			}
		}

		private void SetCommPass_Click_1(object sender, System.EventArgs e)
		{
 			ThreadNum=2;
			// Starts the worker only if none exists. Otherwise the running loop picks up the new
			// step on its next pass, within about 100 ms.
			if(sThread==null) 
			{ 
				sThread=new Thread(new ThreadStart(executeproc)); 
				sThread.Start(); 
			} 
		}

		private void ReadCard_Click_1(object sender, System.EventArgs e)
		{
 			ThreadNum=1;
			if(sThread==null) 
			{ 
				sThread=new Thread(new ThreadStart(executeproc)); 
				sThread.Start(); 
			}
		}

		private void WriteCard_Click_1(object sender, System.EventArgs e)
		{ 
			// The write step sends this fixed amount of 1000, not the Money box.
			Money[0]=1000;
			ThreadNum=3;
			if(sThread==null) 
			{ 
				sThread=new Thread(new ThreadStart(executeproc)); 
				sThread.Start(); 
			}
		}

		private void ReadManaCard_Click_1(object sender, System.EventArgs e)
		{ 
			uint psw;
			// TryParse rejects empty text, negative numbers and values over 4294967295, and in
			// those cases ManaPsw and ThreadNum are left unchanged.
			if(!UInt32.TryParse(tbManaPass.Text, out psw))
			{
				ShowLog("ManaPass must be a number\r\n");
				return;
			}
			ManaPsw = psw;
			ThreadNum=4;
			if(sThread==null) 
			{ 
				sThread=new Thread(new ThreadStart(executeproc)); 
				sThread.Start(); 
			}
		}

 		private void InitUserCard_Click_1(object sender, System.EventArgs e)
		{ 
			ThreadNum=5;
			if(sThread==null) 
			{ 
				sThread=new Thread(new ThreadStart(executeproc)); 
				sThread.Start();
			} 
		}

		private void PublishUserCard_Click_1(object sender, System.EventArgs e)
		{ 
			string stemp = tbPubMemno.Text;
			Array.Clear(Memno, 0, Memno.Length);	// no digits left over from a longer number
			for(int i=0;i<stemp.Length;i++)
			{
				// Each character becomes its code as a byte, so 123456 becomes 0x31 through 0x36
				// and the rest of Memno stays zero. A character above 255 makes Convert.ToByte
				// throw.
				Memno[i] = Convert.ToByte(stemp[i]);
			}
			Money[0] = 0;
			ThreadNum=7;
			if(sThread==null) 
			{ 
				sThread=new Thread(new ThreadStart(executeproc)); 
				sThread.Start(); 
			}
		}

		private void InitManaCard_Click_1(object sender, System.EventArgs e)
		{ 
			ThreadNum=6;
			if(sThread==null) 
			{ 
				sThread=new Thread(new ThreadStart(executeproc)); 
				sThread.Start(); 
			}
		}

		private void PublishManaCard_Click_1(object sender, System.EventArgs e)
		{
 			ThreadNum=8;
			if(sThread==null) 
			{ 
				sThread=new Thread(new ThreadStart(executeproc)); 
				sThread.Start(); 
			}
		}

		private void Openport_Click(object sender, System.EventArgs e)
		{ 
			// SendPort results other than 0, 1 and -1 log nothing.
			switch(rfidc.SendPort()) 
			{ 
				case 0:
					ShowLog("Open RFID Card Device OK!\r\n");
					break; 
				case 1:
					ShowLog("RFID Card Device already open...\r\n"); 
					break; 
				case -1: 
					ShowLog("Open RFID Card Device Error!\r\n"); 
					break; 
			} 
		}

 		private void Closeport_Click(object sender, System.EventArgs e)
		{
			rfidc.ClosePort();
			ShowLog("Thank you!\r\n");
		}

		private void EndThread_Click(object sender, System.EventArgs e)
		{
 			ThreadNum=0;
			if(sThread!=null)
			{
				sThread.Abort();
				// Clearing sThread lets the next card button start a fresh worker.
				sThread = null;
			}
		}
		
		private void tabPage1_Click(object sender, System.EventArgs e)
		{

		}	  
	}
}
