using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Demo
{
	/// <summary>
	/// Single DES: des_key sets the key schedule dc, des_enc encrypts 8-byte blocks in place.
	/// </summary>
	public class des51
	{
		public DesEngine dc = new DesEngine();

		public void des_key(DesEngine dc, byte[] key)
		{
			dc.Init(true, new KeyParameter(key, 0, 8));
		}

		public void des_enc(DesEngine dc, byte[] data, int blocks)
		{
			for (int i = 0; i < blocks; i++)
				dc.ProcessBlock(data, i * 8, data, i * 8);
		}
	}
}
