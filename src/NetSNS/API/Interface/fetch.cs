/*
 * Wraps the current ASP.NET request in static helpers for session access, path mapping, response
 * output, client IP lookup, query-string reads and URL encoding. Every member reads
 * HttpContext.Current, so each call works only while a request is being handled on that context.
 */
using System.Web;
using System.Web.SessionState;


namespace NetSNS.API.Interface
{
	internal class Fetch
	{
        public static HttpSessionState Session { get { return HttpContext.Current.Session; } }

		public Fetch()
		{
		}

        public static string MapPath(string url)
        {
            return System.Web.HttpContext.Current.Server.MapPath(url);
        }
        public static void Trace(string s)
        {
            // Writes the string straight into the current response body.
            System.Web.HttpContext.Current.Response.Write(s);
        }

		/// <summary>
		/// 客户端ip
		/// </summary>
		/// <returns>返回客户端ip(浏览器)</returns>
		public static string UserIp
		{
			get
			{
				// Uses X-Forwarded-For only when the Via and X-Forwarded-For server variables are
				// both present; otherwise falls back to REMOTE_ADDR.
				if (System.Web.HttpContext.Current.Request.ServerVariables["HTTP_VIA"] != null && System.Web.HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null)
					return System.Web.HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
				else
					return System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
			}
		}

        /// <summary>
        /// Mutable static field, shared by all requests in the application.
        /// </summary>
        public static string TablePrefix = "NT_";

        /// <summary>
        /// 接收数据
        /// </summary>
        /// <param name="key">数据名</param>
        public static string Get(string key)
        {
            // Yields null when the query string has no such key.
            return System.Web.HttpContext.Current.Request.QueryString[key];
        }

        /// <summary>
        /// Url编码
        /// </summary>
        /// <param name="str">待处理字符串</param>
        /// <returns>返回处理后的数据</returns>
        public static string UrlEncode(string str)
        {
            return HttpUtility.UrlEncode(str);
        }

	}


}
