/*
 * Hashes a string's UTF-8 bytes with MD5 and returns the 32-character digest as lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace MyFunc
{
	/// <summary>
	/// UTF-8 字符串的 MD5（小写十六进制）
	/// </summary>
	public class MyMD5
	{
		public string MD5(string str)
		{
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				StringBuilder sb = new StringBuilder();
				foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(str)))
				{
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}

		public string MD5(string str, int size)
		{
			// Keeps hex characters 8 to 23 of the 32-character digest, which is the 16-character
			// form.
			return MD5(str).Substring(8, 16);
		}
	}
}
