using System.Web;

namespace NetCMS.Publish
{
	public class CommonData
	{
		/// <summary>
		/// 站点根地址（取自当前请求），不以 / 结尾
		/// </summary>
		public static string getUrl()
		{
			HttpRequest request = HttpContext.Current.Request;
			return (request.Url.GetLeftPart(System.UriPartial.Authority) + request.ApplicationPath).TrimEnd('/');
		}
	}
}
