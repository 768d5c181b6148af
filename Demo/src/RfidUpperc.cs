namespace Demo {
using System;

/// <summary>
/// The card layer above RfidMiddlec. A user card's sector is opened with the DES of its serial
/// and holds the member number, the ECR flag with the operation serial, and the money as a value
/// block; a manager card's sector is opened with a key made from its password and holds its
/// member number. A blank card opens with the transport key. Every method returns 0 on success,
/// -1 when the reader is not open, and a positive code when the card fails.
/// </summary>
public class RfidUpperc
{
	private const byte UserSector = 1;	// block 0 member number, 1 ECR flag and Opsn, 2 money

	private const byte ManaSector = 2;	// block 0 member number

	private const int NoCard = 1;

	private const int AuthFail = 2;

	private const int WrongEcrflag = 3;

	private const int CardFail = 4;

	private static readonly byte[] TransportKey = {0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF};

	private RfidMiddlec middle = new RfidMiddlec();

	private byte[] card = new byte[4];	// the card selected last

	private byte[] lastCard = null;	// the user card read last, and its key

	private byte[] lastKey = new byte[8];

	public int SendPort()
	{
		return this.middle.mopenport();
	}

	public void ClosePort()
	{
		this.middle.mcloseport();
	}

	public bool Active()
	{
		return this.middle.Active();
	}

	public int ReadCardNo(byte[] Cardno)
	{
		byte[] tag = new byte[2];
		byte[] size = new byte[1];
		if (!this.Active()) return -1;
		if (this.middle.mifs_request(1, tag) != 0 || this.middle.mifs_Anticoll(0, this.card) != 0
			|| this.middle.mifs_select(this.card, size) != 0)
		{
			return NoCard;
		}
		Array.Copy(this.card, Cardno, 4);
		return 0;
	}

	public int quanotra_set_compsw(byte[] psw)
	{
		if (!this.Active()) return -1;
		return this.middle.quanotra_set_compsw(psw) == 0 ? 0 : CardFail;
	}

	public int InitializeCard(byte[] sAuthKey)
	{
		return this.SetKey(UserSector, TransportKey, sAuthKey);
	}

	public int PublishCardEcrflag(byte[] sAuthKey, byte[] Memno, byte[] ecrflag)
	{
		byte[] flag = new byte[16];
		int r = this.Open(UserSector, sAuthKey);
		if (r != 0) return r;
		Array.Copy(ecrflag, flag, 8);
		if (!this.Write(UserSector, 0, Memno) || !this.Write(UserSector, 1, flag)
			|| !this.Write(UserSector, 2, MakeValue(UserSector * 4 + 2, 0)))
		{
			return CardFail;
		}
		return 0;
	}

	public int ReadCardAmountEcrflag(byte[] sAuthKey, byte[] Memno, uint[] Opsn, uint[] Money, byte[] ecrflag)
	{
		byte[] mem = new byte[16];
		byte[] flag = new byte[16];
		byte[] money = new byte[16];
		int r = this.Open(UserSector, sAuthKey);
		if (r != 0) return r;
		if (!this.Read(UserSector, 0, mem) || !this.Read(UserSector, 1, flag) || !this.Read(UserSector, 2, money)
			|| !GetValue(UserSector * 4 + 2, money, Money))
		{
			return CardFail;
		}
		for (int i = 0; i < 8; i++)
		{
			if (flag[i] != ecrflag[i]) return WrongEcrflag;
		}
		Array.Copy(mem, Memno, Math.Min(16, Memno.Length));
		Opsn[0] = (uint)CovTool.toInt(flag, 8);
		this.lastCard = (byte[])this.card.Clone();
		Array.Copy(sAuthKey, this.lastKey, 8);
		return 0;
	}

	/// <summary>
	/// Writes Money to the card read last by ReadCardAmountEcrflag and counts its Opsn up.
	/// </summary>
	public int WriteCard(uint[] Money)
	{
		byte[] no = new byte[4];
		byte[] flag = new byte[16];
		int r = this.ReadCardNo(no);
		if (r != 0) return r;
		if (this.lastCard == null || CovTool.HexString(no, 0, 4) != CovTool.HexString(this.lastCard, 0, 4)) return NoCard;
		r = this.Open(UserSector, this.lastKey);
		if (r != 0) return r;
		if (!this.Read(UserSector, 1, flag)) return CardFail;
		CovTool.UIntToByte((uint)CovTool.toInt(flag, 8) + 1, flag, 8);
		if (!this.Write(UserSector, 2, MakeValue(UserSector * 4 + 2, Money[0])) || !this.Write(UserSector, 1, flag))
		{
			return CardFail;
		}
		return 0;
	}

	public int InitialManaCard(ulong ManaPsw)
	{
		return this.SetKey(ManaSector, TransportKey, ManaKey(ManaPsw));
	}

	public int PublishManaCard(ulong ManaPsw, byte[] ManaMemno)
	{
		int r = this.Open(ManaSector, ManaKey(ManaPsw));
		if (r != 0) return r;
		return this.Write(ManaSector, 0, ManaMemno) ? 0 : CardFail;
	}

	public int ReadManaCard(ulong ManaPsw)
	{
		byte[] mem = new byte[16];
		int r = this.ReadCardNo(new byte[4]);
		if (r != 0) return r;
		r = this.Open(ManaSector, ManaKey(ManaPsw));
		if (r != 0) return r;
		return this.Read(ManaSector, 0, mem) ? 0 : CardFail;
	}

	/// <summary>
	/// The reader makes the sector key from the first six of these eight bytes.
	/// </summary>
	private static byte[] ManaKey(ulong psw)
	{
		byte[] key = new byte[8];
		CovTool.UIntToByte((uint)psw, key, 0);
		CovTool.UIntToByte((uint)(psw >> 32), key, 4);
		return key;
	}

	private int Open(byte sector, byte[] key)
	{
		if (!this.Active()) return -1;
		return this.middle.quanotra_psw_auth(0, sector, key) == 0 ? 0 : AuthFail;
	}

	private int SetKey(byte sector, byte[] oldKey, byte[] newKey)
	{
		int r = this.Open(sector, oldKey);
		if (r != 0) return r;
		return this.middle.quanotra_auth_setkey(sector, newKey) == 0 ? 0 : CardFail;
	}

	private bool Read(byte sector, int block, byte[] data)
	{
		return this.middle.mifs_Read((byte)(sector * 4 + block), data) == 0;
	}

	private bool Write(byte sector, int block, byte[] data)
	{
		byte[] b = new byte[16];
		Array.Copy(data, b, Math.Min(16, data.Length));
		return this.middle.mifs_Write((byte)(sector * 4 + block), b) == 0;
	}

	/// <summary>
	/// A value block: the value, its complement, the value; the address, its complement, twice.
	/// </summary>
	private static byte[] MakeValue(int addr, uint value)
	{
		byte[] b = new byte[16];
		CovTool.UIntToByte(value, b, 0);
		CovTool.UIntToByte(~value, b, 4);
		CovTool.UIntToByte(value, b, 8);
		b[12] = b[14] = (byte)addr;
		b[13] = b[15] = (byte)~addr;
		return b;
	}

	private static bool GetValue(int addr, byte[] b, uint[] value)
	{
		uint v = (uint)CovTool.toInt(b, 0);
		if (v != ~(uint)CovTool.toInt(b, 4) || v != (uint)CovTool.toInt(b, 8)
			|| b[12] != (byte)addr || b[14] != (byte)addr || b[13] != (byte)~addr || b[15] != (byte)~addr)
		{
			return false;
		}
		value[0] = v;
		return true;
	}
}
}
