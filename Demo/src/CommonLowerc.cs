/*
 * Sends one command frame to the card reader through a device control call and returns the reply,
 * while CovTool converts between integers, bytes and text. openport must succeed before
 * SendPackage; it opens the device and the log that closeport later closes. SendPackage packs the
 * command, payload length and payload into the reused 26-byte inBuf and logs it in hex. It then
 * runs the ReadCard code and copies the reply payload from OutBuf to the caller.
 */
namespace Demo {
 using System;
 using System.Windows.Forms;
 using System.Drawing.Design;

 using System.Resources;
 using System.Text;


public class CommonLowerc
{
	public enum IOCtrl : int
	{
	  ReadCard = 1,
	  Turn_OFF = 2
	}

	/// <summary>
	/// Frame size both ways: the send check allows at most 22 payload bytes, and a reply may carry
	/// at most 23 after its 3 header bytes.
	/// </summary>
	private const int DataLen = 26;

	private int op = 0;

	private byte[] inBuf = new byte[DataLen];

	private byte[] OutBuf = new byte[DataLen];

	private int rsize = 0;

	private Device RfidCard = new Device("RID1:", 0);
	
	private TLog log = new TLog();


	/*
	  0 => OK
	  -1 => error
	  else => warning

	*/

	public CommonLowerc()
	{
	}

	public int openport()
	{
		// A second open is refused with the warning 1 and leaves the device as it is.
		if(op > 0) return 1;
		if(RfidCard.Open()) {
		  op++;
		  log.setlogfile("");
		  return 0;
		}
		else 
		   return -1;
	}

	public void closeport()
	{
		if(op > 0) 
		{
		   log.Closefs();
		   RfidCard.Close();
		   op = 0;
		}

	}

	public bool Active(){return (op > 0);}


	/// <summary>
	/// len is in and out: len[0] enters as payload length plus 2 and holds the reply length on
	/// status 0. Returns -1 when closed, 1 for a payload over 22 bytes, and 2 for a failed call or
	/// a bad reply length.
	/// </summary>
	public int SendPackage(byte Stx, byte[] SndStrA, byte[] buf, int[] len)
	{
		int i;
		byte status;
		int slen;
		string ss="";
		
		status = 1;
		slen = len[0] - 2;	// len[0] counts the command and length bytes too

		if(op == 0) return -1;
		
		inBuf[0] = 0;
		inBuf[1] = SndStrA[0];
		inBuf[2] = (byte)slen;
		
		if(slen > DataLen-4) return status;

		for(i=0;i<slen;i++) inBuf[i+3] = SndStrA[i+2];
		
		ss = "CMD:";
		for(i=0;i<(slen+2);i++) 
		{
		  ss = ss + inBuf[i+1].ToString("X2") + " ";
		} 
		log.addLog("send:"+ss);

		rsize=0;
		if(RfidCard.IOControl((int)IOCtrl.ReadCard,inBuf,DataLen,OutBuf,DataLen,ref rsize))
		{
		  ss = "";
		  // The reply length sits at OutBuf[2], with its payload from OutBuf[3].
		  int rlen = OutBuf[2];
		  if(rlen > DataLen-3 || rlen > buf.Length)
		  {
			 log.addLog("recv->bad len:"+rlen.ToString());
			 status = 2;
			 return status;
		  }
		  status = 0;
		  len[0] = rlen;
		  for(i=0;i<len[0];i++)
		  {
			 buf[i] = OutBuf[i+3];
			 ss = ss + Convert.ToString(buf[i],16).PadLeft(2,'0').ToUpper() + " ";
		  }
		  log.addLog("recv: len->"+len[0].ToString()+":"+ss);
		}
		else 
		{
			log.addLog("send->fail");
			status = 2;
		}

		return status;
	}


}

internal static class CovTool
{
  public static string HexString(byte[] buf, int index ,int len)
  {
	StringBuilder sb = new StringBuilder();
	for(int i= 0;i<len; i++) sb.Append((buf[index+i]).ToString("X2"));
	return sb.ToString();
  }

  /// <summary>
  /// Reads 4 bytes low byte first: 45 23 01 00 gives 0x12345.
  /// </summary>
  public static int toInt(byte[] buf, int index)
  {
	  int ii = 0;
	  for(int i= 0;i<4; i++) {
		  ii = (ii << 8) ;
		  ii |= buf[index+3-i];
	  }
	  return ii;
  }

  public static void IntToByte(int val, byte[] buf,int idx)
  {
	  for(int i=0; i<4;i++){
		  buf[idx+i] = (byte)val;
		  val = val >> 8;
	  }
  }
  public static void UIntToByte(uint val, byte[] buf,int idx)
  {
	  for(int i=0; i<4;i++){
		  buf[idx+i] = (byte)val;
		  val = val >> 8;
	  }
  }

  public static void UInt16ToByte(UInt16 val, byte[] buf,int idx)
  {
		  buf[idx] = (byte)val;
		  buf[idx+1] = (byte)(val >> 8);
  }



  public static string toString(byte[] buf, int index ,int len)
  {
	// Keeps bytes from 0x20 up as characters and drops the control bytes below it.
	StringBuilder sb = new StringBuilder("Mag Track2:");
	byte tmp;
	for(int i= 0;i<len; i++) {
	   tmp = buf[index+i];
	   if(tmp >= 0x20) sb.Append((char)tmp);
	}
	return sb.ToString();
  }

}

}
