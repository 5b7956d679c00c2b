namespace NetCMS.Content.Common
{
	/// <summary>
	/// 前台公共类
	/// </summary>
	public class rootPublic
	{
	}
}
