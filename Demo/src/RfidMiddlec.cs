/*
 * Builds reader commands as frames in the shared SndStr array and sends them through CommonLowerc.
 * Byte 0 is the command code, byte 1 the payload length, and the payload follows; len[0] is set to
 * the payload length plus 2. SendPackageA forwards each frame and copies the reply into the
 * caller's array, or into Scratch when the method returns no reply. mopenport must succeed first;
 * until then SendPackageA returns 1. SndStr, Scratch and len are reused by every call, so a reply
 * in Scratch lasts only until the next such command.
 */
namespace Demo {
using System.Drawing;
using System.Resources;
using System.Runtime.CompilerServices;

using System.Windows.Forms;

public class RfidMiddlec
{
	private const byte MI_OK = 0;

	private const byte MI_ERR = 1;

	private CommonLowerc ALower;

	/// <summary>
	/// Holds 256 bytes, but SendPackage refuses any frame longer than 24 bytes, that is a payload
	/// over 22.
	/// </summary>
	private byte[] SndStr;

	private byte[] Scratch;

	/// <summary>
	/// A single-element array, so the lower layer can hand back the reply length through it.
	/// </summary>
	private int[] len;

	public RfidMiddlec()
	{
		this.SndStr = new byte[256];
		this.Scratch = new byte[1024];
		this.len = new int[1];
		this.ALower = new CommonLowerc();
	}

	/// <summary>
	/// Returns 0 on success and 1 for every failure, folding the lower layer's -1, 1 and 2
	/// together. The reply lands first in a 1024-byte temporary array. An empty reply copies
	/// nothing and still succeeds.
	/// </summary>
	public byte SendPackageA(byte Stx, byte[] SndStrA, byte[] Abuf, int[] len)
	{
		byte[] buf = new byte[1024];
		if (0 != this.ALower.SendPackage(Stx, SndStrA, buf, len))
		{
			return 1;
		}
		// A reply longer than Abuf fails with nothing copied, so callers must pass an array sized
		// for the full reply.
		if (len[0] > Abuf.Length)
		{
			return 1;
		}
		if (0 < len[0])
		{
			for (int i = 0; i < len[0]; i++)
			{
				Abuf[i] = buf[i];
			}
		}
		return 0;
	}

	public int mopenport()
	{
		return this.ALower.openport();
	}

	public void mcloseport()
	{
		this.ALower.closeport();
	}

	public bool Active()
	{
		return this.ALower.Active();
	}

	public byte mifs_request(byte mode, byte[] TagType)
	{
		// The mode byte is the one-byte payload, and the reply goes into TagType.
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Request;
		this.SndStr[1] = 1;
		this.SndStr[2] = mode;
		this.len[0] = 3;
		return this.SendPackageA(32, this.SndStr, TagType, this.len);
	}

	public byte mifs_Anticoll(byte Bcnt, byte[] SNR)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Anticoll;
		this.SndStr[1] = 1;
		this.SndStr[2] = Bcnt;
		this.len[0] = 3;
		return this.SendPackageA(32, this.SndStr, SNR, this.len);
	}

	public byte mifs_select(byte[] Snr, byte[] Size)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Select;
		// The payload is the first 4 bytes of Snr, so Snr needs at least 4 elements; the reply
		// goes into Size.
		this.SndStr[1] = 4;
		for (int i = 0; i < 4; i++)
		{
			this.SndStr[2 + i] = Snr[i];
		}
		this.len[0] = 6;
		return this.SendPackageA(32, this.SndStr, Size, this.len);
	}

	public byte mifs_Authentication(byte Mode, byte SecNr)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Authentication;
		this.SndStr[1] = 2;
		this.SndStr[2] = Mode;
		this.SndStr[3] = SecNr;
		this.len[0] = 4;
		// Replies that nobody reads go into the 1024-byte array Scratch, which is
		// overwritten on each such call.
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_halt()
	{
		// Commands with no payload send only the command byte and a 0 length, with len[0] = 2; set
		// and clear control bit, config and close follow the same shape.
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Halt;
		this.SndStr[1] = 0;
		this.len[0] = 2;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_Read(byte Adr, byte[] Data)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Read;
		this.SndStr[1] = 1;
		this.SndStr[2] = Adr;
		this.len[0] = 3;
		return this.SendPackageA(32, this.SndStr, Data, this.len);
	}

	public byte mifs_Write(byte Adr, byte[] Data)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Write;
		// 17 payload bytes: the block address and 16 bytes from Data. That gives len[0] = 19,
		// which SendPackage turns into a payload length of 17.
		this.SndStr[1] = 17;
		this.SndStr[2] = Adr;
		for (int i = 0; i < 16; i++)
		{
			this.SndStr[i + 3] = Data[i];
		}
		this.len[0] = 19;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_increment(byte Adr, long Value)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Increment;
		this.SndStr[1] = 5;
		this.SndStr[2] = Adr;
		// The low 32 bits of Value follow the address, low byte first, as the reader takes them.
		// For example, 0x12345 becomes 45 23 01 00.
		CovTool.UIntToByte((uint)Value, this.SndStr, 3);
		this.len[0] = 7;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_decrement(byte Adr, long Value)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Decrement;
		this.SndStr[1] = 5;
		this.SndStr[2] = Adr;
		// Uses the same low-byte-first value layout as mifs_increment.
		CovTool.UIntToByte((uint)Value, this.SndStr, 3);
		this.len[0] = 7;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_restore(byte Adr)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Resore;
		this.SndStr[1] = 1;
		this.SndStr[2] = Adr;
		this.len[0] = 3;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_transfer(byte Adr)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Transfer;
		this.SndStr[1] = 1;
		this.SndStr[2] = Adr;
		this.len[0] = 3;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_load_key(byte Mode, byte SecNr, byte[] Nkey)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.LoadKey;
		// Payload of 8: mode, sector number and a 6-byte key from Nkey.
		this.SndStr[1] = 8;
		this.SndStr[2] = Mode;
		this.SndStr[3] = SecNr;
		for (int i = 0; i < 6; i++)
		{
			this.SndStr[i + 4] = Nkey[i];
		}
		this.len[0] = 10;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_reset(byte Msec)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Reset;
		this.SndStr[1] = 1;
		this.SndStr[2] = Msec;
		this.len[0] = 3;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_get_info(byte[] Info)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.GetInfo;
		this.SndStr[1] = 0;
		this.len[0] = 2;
		// Sends no payload, and the whole reply is copied into Info.
		return this.SendPackageA(32, this.SndStr, Info, this.len);
	}

	public byte mifs_set_control_bit()
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.SetControlBit;
		this.SndStr[1] = 0;
		this.len[0] = 2;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_clr_control_bit()
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.ClrControlBit;
		this.SndStr[1] = 0;
		this.len[0] = 2;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_set_config()
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Config;
		this.SndStr[1] = 0;
		this.len[0] = 2;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_check_write(byte[] Snr, byte Authenmode, byte Adr, byte[] Data)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.CheckWrite;
		// 22 payload bytes: 4 serial bytes, mode, address and 16 data bytes. len[0] = 24 gives a
		// payload of 22, exactly DataLen-4, the largest frame SendPackage accepts.
		this.SndStr[1] = 22;
		for (int i = 0; i < 4; i++)
		{
			this.SndStr[i + 2] = Snr[i];
		}
		this.SndStr[6] = Authenmode;
		this.SndStr[7] = Adr;
		for (int i = 0; i < 16; i++)
		{
			this.SndStr[i + 8] = Data[i];
		}
		this.len[0] = 24;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_buzzer(byte Frequence, byte Opentm, byte Closetm, byte Repcnt)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Buzzer;
		this.SndStr[1] = 4;
		this.SndStr[2] = Frequence;
		this.SndStr[3] = Opentm;
		this.SndStr[4] = Closetm;
		this.SndStr[5] = Repcnt;
		this.len[0] = 6;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_read_E2(byte Adr, byte Length, byte[] Data)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.ReadE2;
		// Adr and Length form the payload, and the reply goes into Data, which must hold all of
		// it.
		this.SndStr[1] = 2;
		this.SndStr[2] = Adr;
		this.SndStr[3] = Length;
		this.len[0] = 4;
		return this.SendPackageA(32, this.SndStr, Data, this.len);
	}

	public byte mifs_write_E2(byte Adr, byte Length, byte[] Data)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.WriteE2;
		// Length plus 2 wraps past 255. Any Length above 20 makes len[0] exceed 22, so
		// SendPackage returns 1 without sending.
		this.SndStr[1] = (byte)(Length + 2);
		this.SndStr[2] = Adr;
		this.SndStr[3] = Length;
		for (int i = 0; i < Length; i++)
		{
			this.SndStr[i + 4] = Data[i];
		}
		this.len[0] = Length + 4;
		// The reply is copied back into Data, over the bytes just sent.
		return this.SendPackageA(32, this.SndStr, Data, this.len);
	}

	public byte mifs_close()
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Close;
		this.SndStr[1] = 0;
		this.len[0] = 2;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_value(byte mode, byte Adr, long Value, byte Trans_Adr)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Value;
		this.SndStr[1] = 7;
		this.SndStr[2] = mode;
		this.SndStr[3] = Adr;
		// The four value bytes go high byte first, the reverse of mifs_increment. For Value
		// 0x01020304, byte 4 is 0x01 and templong becomes 0x020304. Byte 5 is then 0x02 and
		// templong 0x0304. Bytes 6 and 7 are 0x03 and 0x04.
		this.SndStr[4] = (byte)(Value >> 24);
		long templong = Value - this.SndStr[4] * 16777216L;
		this.SndStr[5] = (byte)(templong >> 16);
		templong -= this.SndStr[5] * 65536L;
		this.SndStr[6] = (byte)(templong >> 8);
		this.SndStr[7] = (byte)(templong - this.SndStr[6] * 256L);
		// The transfer address follows the value, completing the 7-byte payload.
		this.SndStr[8] = Trans_Adr;
		this.len[0] = 9;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_Anticoll2(byte Encoll, byte Bcnt, byte[] SNR)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Anticoll2;
		this.SndStr[1] = 2;
		this.SndStr[2] = Encoll;
		this.SndStr[3] = Bcnt;
		this.len[0] = 4;
		// The reply goes into SNR, which must be large enough to hold it.
		return this.SendPackageA(32, this.SndStr, SNR, this.len);
	}

	public byte mifs_Authentication2(byte Mode, byte SecNr, byte KeyNr)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.Authentication2;
		this.SndStr[1] = 3;
		this.SndStr[2] = Mode;
		this.SndStr[3] = SecNr;
		this.SndStr[4] = KeyNr;
		this.len[0] = 5;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_Authentication3(byte Mode, byte SecNr, byte[] Key)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.AuthKey;
		this.SndStr[1] = 8;
		this.SndStr[2] = Mode;
		this.SndStr[3] = SecNr;
		// Payload of 8: mode, sector and the 6 key bytes carried in the frame itself.
		for (int i = 0; i < 6; i++)
		{
			this.SndStr[4 + i] = Key[i];
		}
		this.len[0] = 10;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_Cascanticoll(byte Select_Code, byte Bcnt, byte[] SNR)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.CascAnticoll;
		this.SndStr[1] = 2;
		this.SndStr[2] = Select_Code;
		this.SndStr[3] = Bcnt;
		this.len[0] = 4;
		return this.SendPackageA(32, this.SndStr, SNR, this.len);
	}

	public byte mifs_Cascselect(byte Select_Code, byte[] Snr)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.CascSelect;
		// Payload of 5: the select code, then 4 serial bytes from Snr.
		this.SndStr[1] = 5;
		this.SndStr[2] = Select_Code;
		for (int i = 0; i < 4; i++)
		{
			this.SndStr[3 + i] = Snr[i];
		}
		this.len[0] = 7;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_ULwrite(byte Adr, byte[] Data, byte Sak)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.ULWrite;
		// Payload of 5: the address, then 4 bytes of Data.
		this.SndStr[1] = 5;
		this.SndStr[2] = Adr;
		for (int i = 0; i < 4; i++)
		{
			this.SndStr[i + 3] = Data[i];
		}
		this.len[0] = 7;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_valueDebit(byte mode, byte Adr, long Value)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.ValueDebit;
		this.SndStr[1] = 6;
		this.SndStr[2] = mode;
		this.SndStr[3] = Adr;
		// Uses the same high-byte-first split as mifs_value but with no transfer address, so the
		// payload is 6 bytes.
		this.SndStr[4] = (byte)(Value >> 24);
		long templong = Value - this.SndStr[4] * 16777216L;
		this.SndStr[5] = (byte)(templong >> 16);
		templong -= this.SndStr[5] * 65536L;
		this.SndStr[6] = (byte)(templong >> 8);
		this.SndStr[7] = (byte)(templong - this.SndStr[6] * 256L);
		this.len[0] = 8;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_write_reg(byte Reg, byte Value)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.WriteReg1;
		// Payload of 2: the register, then the value to store.
		this.SndStr[1] = 2;
		this.SndStr[2] = Reg;
		this.SndStr[3] = Value;
		this.len[0] = 4;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte mifs_read_reg(byte Reg, byte[] Value)
	{
		this.SndStr[0] = (byte)RFIDDriver.CommandCode.ReadReg1;
		this.SndStr[1] = 1;
		this.SndStr[2] = Reg;
		this.len[0] = 3;
		// The register's reply goes into Value.
		return this.SendPackageA(32, this.SndStr, Value, this.len);
	}

	public byte quanotra_set_compsw(byte[] psw)
	{
		// Command bytes 176 to 179 are given as literals rather than taken from
		// RFIDDriver.CommandCode; here the payload is 8 bytes of psw.
		this.SndStr[0] = 176;
		this.SndStr[1] = 8;
		for (int i = 0; i < 8; i++)
		{
			this.SndStr[i + 2] = psw[i];
		}
		this.len[0] = 10;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte quanotra_set_bosspass(byte[] psw)
	{
		this.SndStr[0] = 177;
		this.SndStr[1] = 1;
		// The payload is the single byte of the password.
		this.SndStr[2] = psw[0];
		this.len[0] = 3;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte quanotra_psw_auth(byte Mode, byte SecNr, byte[] desCardno)
	{
		this.SndStr[0] = 178;
		// Payload of 10: mode, sector and 8 bytes of desCardno.
		this.SndStr[1] = 10;
		this.SndStr[2] = Mode;
		this.SndStr[3] = SecNr;
		for (int i = 0; i < 8; i++)
		{
			this.SndStr[i + 4] = desCardno[i];
		}
		this.len[0] = 12;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}

	public byte quanotra_auth_setkey(byte SecNr, byte[] desCardno)
	{
		this.SndStr[0] = 179;
		// Payload of 9: the sector, then 8 bytes of desCardno.
		this.SndStr[1] = 9;
		this.SndStr[2] = SecNr;
		for (int i = 0; i < 8; i++)
		{
			this.SndStr[i + 3] = desCardno[i];
		}
		this.len[0] = 11;
		return this.SendPackageA(32, this.SndStr, this.Scratch, this.len);
	}
}
}
