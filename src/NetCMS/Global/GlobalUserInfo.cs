/*
 * Holds the logged-in member's number and name and the possible login outcomes, and stores the
 * member in the session.
 */
using System.Web;

namespace NetCMS.Global
{
	/// <summary>
	/// 当前登录的会员
	/// </summary>
	public class GlobalUserInfo
	{
		public string UserNum;
		public string UserName;
	}

	public enum EnumLoginState
	{
		成功,
		用户不存在,
		密码错误,
		用户已锁定
	}

	public class Current
	{
		/// <summary>
		/// 把登录会员存入 Session["SITEINFO"]
		/// </summary>
		public static void Set(GlobalUserInfo info)
		{
			// Needs a current request with session state enabled.
			HttpContext.Current.Session["SITEINFO"] = info;
		}
	}
}
