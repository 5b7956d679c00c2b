/*
 * Builds a string of n random decimal digits from one shared Random, keeping any leading zeros.
 */
using System;
using System.Text;

namespace NetCMS.Common
{
	public class Rand
	{
		private static readonly Random random = new Random();

		/// <summary>
		/// n 位随机数字
		/// </summary>
		public static string Number(int n)
		{
			StringBuilder sb = new StringBuilder();
			// Random is not thread-safe, so every call draws from it under this lock.
			lock (random)
			{
				for (int i = 0; i < n; i++)
				{
					sb.Append(random.Next(10));
				}
			}
			return sb.ToString();
		}
	}
}
