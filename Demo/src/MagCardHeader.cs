/*
 * Reads three integers at offsets 0, 4 and 8, then a string of length len2 from offset 140 when it
 * fits.
 */
namespace Demo
{
	public class MagCardHeader
	{
		// 磁条卡数据解帧出来的数据结构 	
		public int len1;
		public int len2;
		public int len3;	
		public string Mag2;
	
		public MagCardHeader(byte[] buf)
		{
			len1 = CovTool.toInt(buf, 0);
			len2 = CovTool.toInt(buf, 4);
			len3 = CovTool.toInt(buf, 8);

			// Mag2 stays null otherwise; a 200-byte buffer allows len2 up to 60.
			if(len2 > 0 && len2 <= buf.Length - (136+4))
			Mag2 = CovTool.toString(buf, 136+4, len2);
		}
	}
}
