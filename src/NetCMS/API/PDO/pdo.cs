/*
 * Sends user-account actions (login, logout, delete, lock, name and email checks, registration,
 * update) to one or more remote endpoints as XML, and reports failures into the current HTTP
 * response. Each PDOAction method creates a PDOData, whose constructor reads settings from
 * /api/pdo.config through Config and seeds its XML from /api/pdo.user.xml. The method then fills
 * fields with SetValue, adds a syskey value built with Text.MD5 from the username and the SYSKEY
 * setting, and calls SendHttpData. SendHttpData posts the XML to each URL in URLS and leaves
 * Status and Message on the object. A Status of "1" makes the caller write Message and end the
 * response; otherwise login, logout and registration build hidden iframes through SetCookie.
 */
using System;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using System.IO;
using System.Xml;

using System.Net;

using NetCMS.DALProfile;

namespace NetCMS.API.PDO
{
	#region PDOAction Class

	public class PDOAction
	{

		/// <summary>
		/// Runs the full login and passes the iframe markup that SetCookie returns to Fetch.Trace.
		/// </summary>
		public void Login(string username, string password, int saveDays)
		{
			string LoginString = "";
			Login(username, password, saveDays, ref LoginString);
			Fetch.Trace(LoginString);
		}

		public void Login(string username, string password, int saveDays, ref string LoginString)
		{
			PDOData pData = new PDOData();
			Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
			pData.SetValue("action", "login", 0);
			pData.SetValue("username", username, 1);
			pData.SetValue("password", password, 0);
			string syskey = cf["SYSKEY"];
			syskey = Text.MD5(username + syskey);
			pData.SetValue("syskey", syskey, 0);
			int save_opt = 0;
			// The checks run in rising order so the largest threshold reached wins: 3 days gives
			// 0, 10 gives 1, 45 gives 2 and 400 gives 3.
			if (saveDays >= 7) save_opt = 1;
			if (saveDays >= 30) save_opt = 2;
			if (saveDays >= 365) save_opt = 3;
			pData.SetValue("savecookie", save_opt.ToString(), 0);
			pData.SendHttpData();
			// Status "1" is the failure value here, and ending the response keeps SetCookie from
			// running.
			if (pData.Status == "1")
			{
				HttpContext.Current.Response.Write(pData.Message);
				HttpContext.Current.Response.End();
			}
			HttpContext.Current.Response.Buffer = true;
			LoginString = pData.SetCookie(username, password, save_opt.ToString());
		}

		public void Logout(string username)
		{
			string LoginString = "";
			Logout(username, ref LoginString);
			Fetch.Trace(LoginString);
		}

		public void Logout(string username, ref string Outstring)
		{
			PDOData pData = new PDOData();
			Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
			pData.SetValue("action", "logout", 0);
			pData.SetValue("username", username, 1);
			pData.SetValue("syskey", Text.MD5(username + cf["SYSKEY"]), 0);
			pData.SendHttpData();
			if (pData.Status == "1")
			{
				HttpContext.Current.Response.Write(pData.Message);
				HttpContext.Current.Response.End();
			}
			// The empty password makes SetCookie send empty password fields, and the cookie option
			// is "0".
			Outstring = pData.SetCookie(username, "", "0");
		}
		
		public void DeleteUsers(string names)
		{
			PDOData pData = new PDOData();
			Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
			pData.SetValue("action", "delete", 0);
			// Quotes are stripped before the value is used, so the sent username and the one
			// hashed into syskey match.
			names = names.Replace("'", "");
			pData.SetValue("username", names, 1);
			pData.SetValue("syskey", Text.MD5(names + cf["SYSKEY"]), 0);
			pData.SendHttpData();
			if (pData.Status == "1")
			{
				HttpContext.Current.Response.Write(pData.Message);
				HttpContext.Current.Response.End();
			}
		}

        /// <summary>
        /// The status is sent as its decimal string with no range check.
        /// </summary>
        public void LockUser(string username, int userstatus)
        {
            PDOData pData = new PDOData();
            Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
            pData.SetValue("action", "lock", 0);
			pData.SetValue("username", username, 1);
			pData.SetValue("syskey", Text.MD5(username + cf["SYSKEY"]), 0);
			pData.SetValue("userstatus", userstatus.ToString(), 0);
			pData.SendHttpData();
			if (pData.Status == "1")
			{
				HttpContext.Current.Response.Write(pData.Message);
				HttpContext.Current.Response.End();
			}
        }
		
		
		public void CheckName(string username)
		{
			CheckName(username, "");
		}

		public void CheckName(string username, string email)
		{
			PDOData pData = new PDOData();
			Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
			pData.SetValue("action", "checkname", 0);
			pData.SetValue("username", username, 1);
			// The email element is added only for a non-empty email; a null email throws at
			// Length.
			if (email.Length != 0)
			{
				pData.SetValue("email", email, 1);
			}
			pData.SetValue("syskey", Text.MD5(username + cf["SYSKEY"]), 0);
			pData.SendHttpData();
			if (pData.Status == "1")
			{
				HttpContext.Current.Response.Write(pData.Message);
				HttpContext.Current.Response.End();
			}
		}

		/// <summary>
		/// Returns "success" whenever the remote status is anything other than "1".
		/// </summary>
		public string checkEmail(string username, string email)
		{
			PDOData pData = new PDOData();
			Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
			pData.SetValue("action", "checkemail", 0);
			pData.SetValue("username", username, 1);
			pData.SetValue("email", email, 1);
			pData.SetValue("syskey", Text.MD5(username + cf["SYSKEY"]), 0);
			pData.SendHttpData();
			if (pData.Status == "1")
			{
				HttpContext.Current.Response.Write(pData.Message);
				HttpContext.Current.Response.End();
				return pData.Message;
			}
			return "success";
		}
		
		public void RegUser(string name, string password, int experience, int money, string sex, string email, string face, string question, string answer, string truename, string info, string signature, string firstid, string lastip, int logins, bool isactivated, string referrer)
		{
			PDOData pData = new PDOData();
			Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
			pData.SetValue("action", "reguser", 0);
			pData.SetValue("syskey", Text.MD5(name + cf["SYSKEY"]), 0);
			pData.SetValue("username", name, 1);
			pData.SetValue("password", password, 0);
			pData.SetValue("email", email, 0);
			pData.SetValue("question", question, 1);
			pData.SetValue("answer", answer, 1);
			// A sex of "0" is sent as gender "1", and every other value as "0".
			if (sex == "0") sex = "1"; else sex = "0";
			pData.SetValue("gender", sex, 0);
			// Info is tab-separated and needs at least six fields; for example "a\tb\tc\td\te\tf"
			// sends homepage "a" through address "f". With fewer fields no contact element is set,
			// and any fields past the sixth are ignored.
			string[] infos = info.Split('\t');
			if (infos != null && infos.Length >= 6)
			{
				pData.SetValue("homepage", infos[0], 1);
				pData.SetValue("qq", infos[1], 0);
				pData.SetValue("msn", infos[2], 1);
				pData.SetValue("telephone", infos[3], 0);
				pData.SetValue("mobile", infos[4], 0);
				pData.SetValue("address", infos[5], 1);
			}
			pData.SetValue("userip", lastip, 0);
			pData.SetValue("experience", experience.ToString(), 0);
			pData.SetValue("ticket", money.ToString(), 0);
			// Accounts that are not activated are sent with status 4; activated ones with 0.
			int userstatus = 0;
			if (!isactivated)
			{
				userstatus = 4;
			}
			pData.SetValue("userstatus", userstatus.ToString(), 0);
			pData.SetValue("truename", truename, 0);
			pData.SendHttpData();
			if (pData.Status == "1")
			{
				// On remote failure the local sys_user row with this name is deleted, with the
				// name quote-escaped by SqlEncode, before the message is written.
				string sql = "delete from " + Fetch.TablePrefix + "sys_user where username='" + Text.SqlEncode(name) + "'";
				DbHelper.ExecuteNonQuery(CommandType.Text, sql, null);
				HttpContext.Current.Response.Write(pData.Message);
				HttpContext.Current.Response.End();
			}
			// Savecookie is always "0" after registration.
			Fetch.Trace(pData.SetCookie(name, password, "0"));
		}

		public void UpdateUser(string name, string password, string answer, string email, string question, string truename, string info, string userface, string sex)
		{
			PDOData pData = new PDOData();
			Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
			pData.SetValue("action", "update", 0);
			pData.SetValue("syskey", Text.MD5(name + cf["SYSKEY"]), 0);
			pData.SetValue("username", name, 1);
			pData.SetValue("password", password, 0);
			pData.SetValue("email", email, 1);
			// Answer and question are set only when they are non-null.
			if (answer != null)
			{
				pData.SetValue("answer", answer, 1);
			}
			if (question != null)
			{
				pData.SetValue("question", question, 1);
			}
			// Unlike RegUser, only "0" and "1" are swapped, and any other value sends an empty
			// gender.
			if (sex == "0") sex = "1"; else if (sex == "1") sex = "0"; else sex = "";
			pData.SetValue("gender", sex, 0);
			string[] infos = info.Split('\t');
			if (infos != null && infos.Length >= 6)
			{
				pData.SetValue("homepage", infos[0], 1);
				pData.SetValue("qq", infos[1], 0);
				pData.SetValue("msn", infos[2], 1);
				pData.SetValue("telephone", infos[3], 0);
				pData.SetValue("mobile", infos[4], 0);
				pData.SetValue("address", infos[5], 0);
			}
			pData.SetValue("truename", truename, 0);
			pData.SendHttpData();
			if (pData.Status == "1")
			{
				HttpContext.Current.Response.Write(pData.Message);
				HttpContext.Current.Response.End();
			}
		}

		/// <summary>
		/// Returns false only when ENABLED is false and MAINSYSTEM is true. Both values must parse
		/// as booleans, and a missing key throws.
		/// </summary>
		public bool Enabled()
		{
			Dictionary<string, string> cf = new Config("/api/pdo.config").Dict;
			if (!bool.Parse(cf["ENABLED"]) && bool.Parse(cf["MAINSYSTEM"]))
			{
				return false;
			}
			return true;
		}
	}
	#endregion

	#region pdo配置文件操作类

	/// <summary>
	/// Loads an XML settings file into a dictionary. For each Item element, its first child node
	/// gives the key and its second gives the value.
	/// </summary>
	public class Config
	{
		private string xmlpath;

		public string XMLPath
		{
			get { return xmlpath; }
			set { xmlpath = value; }
		}

		private Dictionary<string, string> dict;

		public Dictionary<string, string> Dict
		{
			get { return dict; }
			set { dict = value; }
		}

		public Config()
		{
			this.XMLPath = "/api/pdo.config";
			XmlDocument doc = new XmlDocument();
			doc.Load(Fetch.MapPath(XMLPath));
			XmlElement xe = doc.DocumentElement;
			Dictionary<string, string> d = new Dictionary<string, string>();
			XmlNodeList nlist = xe.GetElementsByTagName("Item");
			for (int i = 0; i < nlist.Count; i++)
			{
				// Dictionary.Add throws on a repeated key. InnerXml keeps markup and entity
				// escapes in the value as written.
				d.Add(nlist[i].ChildNodes.Item(0).InnerXml, nlist[i].ChildNodes.Item(1).InnerXml);
			}
			this.Dict = d;
		}

		public Config(string url)
		{
			this.XMLPath = url;
			XmlDocument doc = new XmlDocument();
			doc.Load(Fetch.MapPath(this.XMLPath));
			XmlElement xe = doc.DocumentElement;
			Dictionary<string, string> d = new Dictionary<string, string>();
			XmlNodeList nlist = xe.GetElementsByTagName("Item");
			for (int i = 0; i < nlist.Count; i++)
			{
				d.Add(nlist[i].ChildNodes.Item(0).InnerXml, nlist[i].ChildNodes.Item(1).InnerXml);
			}
			this.Dict = d;
		}
	}
	#endregion

	#region 字符串操作类
	public class Text
	{
		/// <summary>
		/// Doubles each single quote, so "O'Neil" becomes "O''Neil"; null or empty input gives "".
		/// </summary>
		public static string SqlEncode(string sqlString)
		{
			string result = "";
			if ((sqlString == null) || (sqlString.Length == 0))
			{
				return result;
			}
			for (int i = 0; i < sqlString.Length; i++)
			{
				result += ((sqlString[i] == '\'') ? "''" : (sqlString[i] + ""));
			}
			return result;
		}

		/// <summary>
		/// 加密MD5
		/// </summary>
		public static string MD5(string str)
		{
			return Text.MD5(str, 16);
		}

		public static string MD5(string str, int size)
		{
			MyFunc.MyMD5 m = new MyFunc.MyMD5();
			// Any size other than 32 falls through to the 16 form.
			if (size == 32)//32位
				return m.MD5(str);
			else
				return m.MD5(str, 16);
		}
	}
	#endregion

	#region pdo数据操作类
	/// <summary>
	/// Holds one request document plus the settings and reply state shared by SetValue,
	/// SendHttpData, SetCookie and PrintXmlData.
	/// </summary>
	public class PDOData
	{
		public Dictionary<string, string> config;
		public string AppID;
		public string Status;
		public string Message;
		XmlDocument xmlDoc;
		string xmlPath;
		private string syskey;
		private string urls;

		//本地数据提交格式
		public PDOData()
		{
			// Status starts at the failure value. If URLS yields no non-empty entry, or no reply
			// is parsed, every caller takes the failure path.
			this.Status = "1";
			this.Message = "";
			this.xmlPath = HttpContext.Current.Server.MapPath("/api/pdo.user.xml");
			this.config = new Config("/api/pdo.config").Dict;
			this.AppID = config["APPID"];
			this.syskey = config["SYSKEY"];
			this.urls = this.config["URLS"].Trim();
			xmlDoc = new XmlDocument();
			try
			{
				xmlDoc.Load(xmlPath);
			}
			catch
			{
				// A missing or unreadable template falls back to an empty root element declared as
				// gb2312.
				xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?><root/>");
			}
			this.SetValue("appid", AppID, 0);
		}

		/// <summary>
		/// Type 1 stores the value as CDATA; every other type stores plain text. Names are
		/// lowercased, and an existing element is reused, so a repeated call overwrites the earlier
		/// value.
		/// </summary>
		public void SetValue(string name, string value, int type)
		{
			//type 0:InnerText,1:CDATA
			name = name.ToLower();
			XmlNode xn = xmlDoc.DocumentElement.SelectSingleNode(name);
			if (xn == null)
			{
				xn = xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateNode("element", name, ""));
			}
			if (type == 1)
			{
				// Clearing the text first removes earlier children, so repeated CDATA writes do
				// not pile up. Replacing "]]>" keeps the value from closing the section early.
				xn.InnerText = "";
				xn.AppendChild(xmlDoc.CreateCDataSection(value.Replace("]]>", "]]&gt;")));
			}
			else
			{
				xn.InnerText = value;
			}
		}

		public string GetValue(string name)
		{
			// The name is not lowercased here, unlike SetValue. A missing element returns the
			// literal string "null".
			XmlNode xn = xmlDoc.DocumentElement.SelectSingleNode(name);
			if (xn != null)
			{
				return xn.InnerText;
			}
			return "null";
		}

		/// <summary>
		/// 请求数据并返回Xml格式数据
		/// </summary>
		public void SendHttpData()
		{
			XmlDocument vDoc = new XmlDocument();
			// URLS is pipe-separated and empty entries are skipped, so "A||B" posts to A and then
			// B.
			string[] urls = this.urls.Split('|');
			foreach (string url in urls)
			{
				if (url == "")
				{
					continue;
				}
				WebRequest request = WebRequest.Create(url);
				request.Method = "POST";
				string data = xmlDoc.InnerXml;
				byte[] bytes = System.Text.Encoding.GetEncoding("gb2312").GetBytes(data);
				Stream newStream = request.GetRequestStream();
				newStream.Write(bytes, 0, bytes.Length);
				newStream.Close();
				// Network errors here are outside the try and reach the caller.
				WebResponse response = request.GetResponse();
				newStream = response.GetResponseStream();
				StreamReader reader = new StreamReader(newStream, System.Text.Encoding.GetEncoding("gb2312"));
				string poststr = reader.ReadToEnd();
				reader.Close();
				try
				{
					vDoc.LoadXml(poststr);
					string appid = vDoc.DocumentElement.SelectSingleNode("appid").InnerText;
					string status = vDoc.DocumentElement.SelectSingleNode("status").InnerText;
					string message = vDoc.DocumentElement.SelectSingleNode("body/message").InnerText;
					// Message and Status come from the latest reply, with that reply's appid added
					// to the message.
					this.Message = message + "(" + appid + "提示)";
					this.Status = status;
					// The loop stops at the first reply whose status is "1". Later URLs are
					// contacted only while replies report other statuses.
					if (status == "1")
					{
						break;
					}
				}
				catch
				{
					// A reply that fails to parse or lacks appid, status or body/message ends the
					// loop with the failure status.
					this.Status = "1";
					this.Message = "请求数据错误！";
					break;
				}
			}
		}

		public string SetCookie(string c_username, string c_password, string c_type)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			string[] urls = this.urls.Split('|');
			foreach (string url in urls)
			{
				string pass ;
				// A non-empty password is sent as its 32-size MD5 form, and the raw password is
				// also sent URL-encoded.
				if (c_password != "") pass = Text.MD5(c_password, 32); else pass = "";
				sb.Append("<iframe width=\"0\" height=\"0\" src=\"" + url + "?syskey=" + Text.MD5(c_username + this.syskey) + "&username=" + Fetch.UrlEncode(c_username) + "&password=" + pass + "&rawpassword=" + Fetch.UrlEncode(c_password) + "&savecookie=" + Fetch.UrlEncode(c_type) + "\"></iframe>");
			}
			// The markup is stored in the request's Items under ApiCrossDomain and is also
			// returned.
			HttpContext.Current.Items["ApiCrossDomain"] = sb.ToString();
			return sb.ToString();
		}

		/// <summary>
		/// 输出为XML文件
		/// </summary>
		public void PrintXmlData()
		{
			// Clears any buffered output, then writes the current request document as gb2312 XML.
			HttpContext.Current.Response.Clear();
			HttpContext.Current.Response.ContentType = "text/xml";
			HttpContext.Current.Response.Expires = 0;
			HttpContext.Current.Response.Write("<?xml version=\"1.0\" encoding=\"gb2312\"?>\n");
			HttpContext.Current.Response.Write(xmlDoc.DocumentElement.OuterXml);
		}
	}
	#endregion
}
