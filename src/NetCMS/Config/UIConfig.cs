namespace NetCMS.Config
{
	public class UIConfig
	{
		/// <summary>
		/// 会员文件目录
		/// </summary>
		public static string UserdirFile = "userfiles";
	}
}
