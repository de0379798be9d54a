/*
 * Holds a file position paired with a 16-byte MD5 digest buffer.
 */
namespace WELVAVIA.X
{
	public class CheckSum
	{
		public long FilePosition;
		public byte[] Md5 = new byte[16];

		public CheckSum ()
		{
		}
	}
}
