<%@ WebHandler Language="C#" Class="PartnerStub" %>
// Stand-in for a partner site (such as the email-keyed partners of NetSNS, which are not in this code).
// start.sh serves it at /partner/pdo.ashx. It reads the XML that PDOData posts and answers as a partner:
// status 1 with a message when the syskey signs neither the username nor the email with SYSKEY (web.config),
// or when reguser brings a name or email it already holds; else status 0. It keeps the users that reguser
// gives it, in memory, and drops those that delete names.
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;

public class PartnerStub : IHttpHandler
{
	// { username, email } of each user held
	private static readonly List<string[]> users = new List<string[]>();

	public bool IsReusable
	{
		get { return true; }
	}

	public void ProcessRequest(HttpContext context)
	{
		XmlDocument request = new XmlDocument();
		request.Load(context.Request.InputStream);
		string action = Value(request, "action"), username = Value(request, "username"), email = Value(request, "email");
		string key = ConfigurationManager.AppSettings["SYSKEY"];
		string syskey = Value(request, "syskey");
		string message = "";
		lock (users)
		{
			if (syskey != Sign(username + key) && syskey != Sign(email + key))
			{
				message = "syskey mismatch";
			}
			else if (action == "reguser")
			{
				if (users.Exists(u => (username != "" && u[0] == username) || (email != "" && u[1] == email)))
					message = "user already held: " + username + " " + email;
				else
					users.Add(new string[] { username, email });
			}
			else if (action == "delete")
			{
				List<string> names = new List<string>((username + "," + email).Split(','));
				names.Remove("");
				users.RemoveAll(u => names.Contains(u[0]) || names.Contains(u[1]));
			}
		}
		XmlDocument answer = new XmlDocument();
		answer.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?><root><appid>partner</appid><status/><body><message/></body></root>");
		answer.SelectSingleNode("root/status").InnerText = message == "" ? "0" : "1";
		answer.SelectSingleNode("root/body/message").InnerText = message;
		context.Response.ContentType = "text/xml";
		answer.Save(context.Response.OutputStream);
	}

	private static string Value(XmlDocument doc, string name)
	{
		XmlNode node = doc.SelectSingleNode("root/" + name);
		return node == null ? "" : node.InnerText;
	}

	// middle 16 hex digits of the MD5 of the UTF-8 bytes
	private static string Sign(string s)
	{
		StringBuilder sb = new StringBuilder();
		foreach (byte b in MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)))
			sb.Append(b.ToString("x2"));
		return sb.ToString(8, 16);
	}
}
