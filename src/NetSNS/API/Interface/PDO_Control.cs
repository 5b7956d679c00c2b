/*
 * Sends user-account actions (login, logout, delete, lock, name and email checks, registration,
 * profile update) from this site to remote endpoints by posting an XML document over HTTP. Config
 * reads key/value settings from an XML file. For each call, PDOAction builds a PDOData, fills
 * fields with SetValue, signs them with an MD5 of the email plus the configured SYSKEY, and calls
 * SendHttpData. When the resulting Status is "1", the action writes the message to the current
 * response and ends it. Login, logout and registration then build hidden iframes through
 * SetCookie, and everything here needs HttpContext.Current.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Data;

using System.Web;
using NetCMS.DALProfile;
using MyFunc;
namespace NetSNS.API.Interface
{
    /// <summary>
    /// Loads a flat key/value map from an XML file in which each Item element holds the key in its
    /// first child node and the value in its second.
    /// </summary>
    public class Config
    {
        private string xmlpath;
        private Dictionary<string, string> dict;
        public string XMLPath { get => xmlpath; set => xmlpath = value; }
        public Dictionary<string, string> Dict { get => dict; set => dict = value; }
        public Config()
        {
            XMLPath = "/api/pdo.config";
            //读取配置文件

            XmlDocument mydoc = new XmlDocument();
            mydoc.Load(Fetch.MapPath(XMLPath));
            XmlElement myRoot = mydoc.DocumentElement;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // GetElementsByTagName finds Item elements at any depth, not only directly under the
            // root.
            XmlNodeList nlist = myRoot.GetElementsByTagName("Item");
            for (int i = 0; i < nlist.Count; i++)
            {
                // Dictionary.Add throws on a repeated key, so one duplicate Item makes the whole
                // constructor fail. InnerXml keeps any markup inside the value.
                dict.Add(nlist[i].ChildNodes.Item(0).InnerXml, nlist[i].ChildNodes.Item(1).InnerXml);
            }
            // The local dict shadows the field, so the Dict property assignment is what makes the
            // map visible.
            Dict = dict;

        }
        public Config(string url)
        {
            XMLPath = url;
            //读取配置文件
            XmlDocument mydoc = new XmlDocument();
            mydoc.Load(Fetch.MapPath(XMLPath));
            XmlElement myRoot = mydoc.DocumentElement;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            XmlNodeList nlist = myRoot.GetElementsByTagName("Item");
            for (int i = 0; i < nlist.Count; i++)
            {
                dict.Add(nlist[i].ChildNodes.Item(0).InnerXml, nlist[i].ChildNodes.Item(1).InnerXml);
            }
            Dict = dict;
        }
    }
    public class Text
    {
        /// <summary>
        /// Doubles every single quote so the text can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil. Null or empty input gives "".
        /// </summary>
        public static string SqlEncode(string sqlString)
        {
            string result = "";
            if ((string.IsNullOrEmpty(sqlString)))
            {
                return result;
            }
            else
            {
                for (int i = 0; i < sqlString.Length; i++)
                {
                    result += (sqlString[i] == '\'') ? "''" : sqlString[i] + "";
                }
                return result;
            }
        }

        public static string MD5(string str)
        {
            return Text.MD5(str, 16);
        }

        /// <summary>
        /// Any size other than 32 takes the 16 form, so MD5(str, 8) returns the same as MD5(str).
        /// </summary>
        public static string MD5(string str, int size)
        {
            MyMD5 md5 = new MyMD5();
            if (size != 32)
            {
                return md5.MD5(str, 16);
            }
            else
                return md5.MD5(str);

        }
    }
    public class PDOAction
    {
        /// <summary>
        /// Runs the full login, then hands the iframe markup it produced to Fetch.Trace.
        /// </summary>
        public void Login(string email, string password, int saveDays)
        {
            string LoginString = "";
            Login(email, password, saveDays, ref LoginString);
            Fetch.Trace(LoginString);
        }
        public void Login(string email, string password, int saveDays, ref string LoginString)
        {

            PDOData api = new PDOData();
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            api.SetValue("action", "login", 0);
            api.SetValue("email", email, 1);
            api.SetValue("password", password, 0);

            // Indexing throws KeyNotFoundException if the config file has no SYSKEY item.
            string syskey = dict["SYSKEY"];

            // The same Text.MD5(email + SYSKEY) value is rebuilt in PDOData.SetCookie, so requests
            // and iframes carry matching signatures.
            syskey = Text.MD5(email + syskey);
            api.SetValue("syskey", syskey, 0);
            // The checks run in ascending order, so the last one that passes wins: 0 to 6 days
            // gives 0, 7 to 29 gives 1, 30 to 364 gives 2, and 365 or more gives 3. For example,
            // 45 days gives 2.
            int cookieType = 0;
            if (saveDays >= 7) cookieType = 1;
            if (saveDays >= 30) cookieType = 2;
            if (saveDays >= 365) cookieType = 3;
            api.SetValue("savecookie", cookieType.ToString(), 0);
            api.SendHttpData();
            // Status starts at "1" in PDOData, so an empty URLS list also ends here, with an empty
            // message. In classic ASP.NET, Response.End aborts the thread, so the cookie step is
            // skipped.
            if (api.Status == "1")
            {
                System.Web.HttpContext.Current.Response.Write(api.Message);
                System.Web.HttpContext.Current.Response.End();
            }
            System.Web.HttpContext.Current.Response.Buffer = true;

            // The raw password is passed on. SetCookie puts its 32-length MD5 and also its
            // URL-encoded raw form into each iframe.
            LoginString = api.SetCookie(email, password, cookieType.ToString());
        }
        public void Logout(string email)
        {
            string LoginString = "";
            Logout(email,ref LoginString);
            Fetch.Trace(LoginString);
        }
        public void Logout(string email, ref string Outstring)
        {
            PDOData api = new PDOData();
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            api.SetValue("action", "logout", 0);
            api.SetValue("email", email, 1);
            api.SetValue("syskey", Text.MD5(email + dict["SYSKEY"]), 0);
            api.SendHttpData();
            if (api.Status == "1")
            {
                System.Web.HttpContext.Current.Response.Write(api.Message);
                System.Web.HttpContext.Current.Response.End();
            }

            // An empty password makes SetCookie send an empty password field, with cookie type
            // "0".
            Outstring = api.SetCookie(email, "", "0");


        }
        public void DeleteUsers(string emails)
        {
            PDOData api = new PDOData();
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            api.SetValue("action", "delete", 0);
            // Quotes are removed before the value is both sent and signed, so the signature
            // matches the transmitted email text.
            emails = emails.Replace("'", "");
            api.SetValue("email", emails, 1);

            api.SetValue("syskey", Text.MD5(emails + dict["SYSKEY"]), 0);
            api.SendHttpData();
            if (api.Status == "1")
            {
                System.Web.HttpContext.Current.Response.Write(api.Message);
                System.Web.HttpContext.Current.Response.End();
            }

        }
        public void LockUser(string email,  int userstatus)
        {
            PDOData api = new PDOData();
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            api.SetValue("action", "lock", 0);
            api.SetValue("email", email, 1);
            api.SetValue("syskey", Text.MD5(email + dict["SYSKEY"]), 0);
            api.SetValue("userstatus", userstatus.ToString(), 0);
            api.SendHttpData();
            if (api.Status == "1")
            {
                System.Web.HttpContext.Current.Response.Write(api.Message);
                System.Web.HttpContext.Current.Response.End();
            }
        }

        public void CheckName(string username)
        {
            CheckName(username, "");
        }
        public void CheckName(string username, string email)
        {
            PDOData api = new PDOData();
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            api.SetValue("action", "checkname", 0);
            api.SetValue("username", username, 1);
            // The email element is left out when empty, but the signature still hashes email +
            // SYSKEY. Through the one-argument overload, that is the hash of SYSKEY alone. A null
            // email throws here.
            if (email.Length != 0)
            {
                api.SetValue("email", email, 1);
            }
            api.SetValue("syskey", Text.MD5(email + dict["SYSKEY"]), 0);
            api.SendHttpData();
            if (api.Status == "1")
            {
                System.Web.HttpContext.Current.Response.Write(api.Message);
                System.Web.HttpContext.Current.Response.End();
            }         
        }
        public string checkEmail(string username,string email)
        {
            PDOData api = new PDOData();
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            api.SetValue("action", "checkemail", 0);
            api.SetValue("username", username, 1);
            api.SetValue("email", email, 1);
            api.SetValue("syskey", Text.MD5(email + dict["SYSKEY"]), 0);
            api.SendHttpData();
            if (api.Status == "1")
            {
                System.Web.HttpContext.Current.Response.Write(api.Message);
                System.Web.HttpContext.Current.Response.End();
                // Once Response.End has aborted the request, this return is not reached. Otherwise
                // the method returns "success".
                return api.Message;
            }
            else
            {
                return "success";
            }
        }
        public void RegUser(string name,string password,int experience,int money,string sex,string email,string face,string question,string answer,
           string truename,string info,string signature, string firstid, string lastip, int logins, bool isactivated, string referrer)
        {          
            PDOData api = new PDOData();
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            api.SetValue("action", "reguser", 0);
            api.SetValue("syskey", Text.MD5(email + dict["SYSKEY"]), 0);

            api.SetValue("username", name, 1);
            api.SetValue("password", password, 0);
            api.SetValue("email", email, 0);
            api.SetValue("question",question, 1);
            api.SetValue("answer", answer, 1);

            // Flips the code: "0" is sent as "1", and anything else, including null, is sent as
            // "0".
            if (sex == "0")
                sex = "1";
            else
                sex = "0";
            api.SetValue("gender", sex, 0);

            // The info text is tab-separated. Its first six fields fill homepage through address,
            // e.g. "h\tq\tm\tt\tp\ta". Fewer than six fields means no contact field is sent, and
            // any extra fields are ignored.
            string[] infos = info.Split('\t');
            if (infos != null && infos.Length >= 6)
            {
                api.SetValue("homepage", infos[0], 1);
                api.SetValue("qq", infos[1], 0);
                api.SetValue("msn", infos[2], 1);
                api.SetValue("telephone", infos[3], 0);
                api.SetValue("mobile", infos[4], 0);
                api.SetValue("address", infos[5], 1);
            }

            api.SetValue("userip", lastip, 0);
            api.SetValue("experience", experience.ToString(), 0);
            api.SetValue("ticket", money.ToString(), 0);
            // An account not yet activated is sent with status 4; an activated one is sent with 0.
            int userstatus = 0;
            if (!isactivated)
            {
                userstatus = 4;
            }
            api.SetValue("userstatus", userstatus.ToString(), 0);
            api.SetValue("truename", truename, 0);
            api.SendHttpData();
            if (api.Status == "1")
            {
                // On a rejected registration, any local user row with this email is deleted before
                // the message is written. The local table and the remote side then do not both
                // hold the account.
                string commandText = "delete from " + Fetch.TablePrefix + "user where email='" + Text.SqlEncode(email) + "'";
                DbHelper.ExecuteNonQuery(CommandType.Text, commandText);
                System.Web.HttpContext.Current.Response.Write(api.Message);
                System.Web.HttpContext.Current.Response.End();
            }            
            // Registration always uses cookie type "0". The markup goes straight to Fetch.Trace.
            string cookie=api.SetCookie(email, password, "0");
            Fetch.Trace(cookie);
        }
        public void UpdateUser(string name, string password, string answer,
            string email, string question,
            string truename,string info, 
            string userface, string sex)
        {
            PDOData api = new PDOData();
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            api.SetValue("action", "update", 0);
            api.SetValue("syskey", Text.MD5(email + dict["SYSKEY"]), 0);
            api.SetValue("username", name, 1);
            api.SetValue("password", password, 0);
            api.SetValue("email", email, 1);
            // A null answer or question is skipped, so the posted document keeps whatever value,
            // if any, the template file held for it.
            if (answer != null)
            {
                api.SetValue("answer", answer, 1);
            }
            if (question != null)
            {
                api.SetValue("question", question, 1);
            }

            // "0" and "1" are swapped. Any other value sends an empty gender element.
            if (sex == "0")
                sex = "1";
            else if (sex == "1")
                sex = "0";
            else
                sex = "";
            api.SetValue("gender",sex, 0);

            string[] infos = info.Split('\t');
            if (infos != null && infos.Length >= 6)
            {
                api.SetValue("homepage", infos[0], 1);
                api.SetValue("qq", infos[1], 0);
                api.SetValue("msn", infos[2], 1);
                api.SetValue("telephone", infos[3], 0);
                api.SetValue("mobile", infos[4], 0);
                api.SetValue("address", infos[5], 0);
            }
            api.SetValue("truename", truename, 0);
            api.SendHttpData();
            if (api.Status == "1")
            {
                System.Web.HttpContext.Current.Response.Write(api.Message);
                System.Web.HttpContext.Current.Response.End();
            }
        }

        /// <summary>
        /// Both ENABLED and MAINSYSTEM must parse as true. bool.Parse ignores case but throws
        /// FormatException on other text or a missing value.
        /// </summary>
        public bool Enabled()
        {
            Dictionary<string, string> dict = new Config("/api/pdo.config").Dict;
            if (bool.Parse(dict["ENABLED"]) && bool.Parse(dict["MAINSYSTEM"]))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
    //------------------------------------------------------------
    public class PDOData
    {
        /// <summary>
        /// The settings map, read once per instance from the same config file.
        /// </summary>
        public Dictionary<string, string> config;

        public string AppID;
        /// <summary>
        /// Stays "1" until a response is parsed. Callers treat "1" as the failure or stop signal.
        /// </summary>
        public string Status;
        public string Message;

        /// <summary>
        /// The request document that SetValue fills and SendHttpData posts. It starts from the
        /// template file.
        /// </summary>
        private XmlDocument xmlDoc;
        private string xmlPath;
        private string syskey;
        private string urls;
        public PDOData()
        {
            Status = "1";
            Message = "";

            // The template is read on every construction, so each request starts from its elements
            // and values.
            xmlPath = HttpContext.Current.Server.MapPath("/api/pdo.user.xml");
            config = new Config("/api/pdo.config").Dict;
            AppID = config["APPID"];
            syskey = config["SYSKEY"];
            urls = config["URLS"].Trim();

            xmlDoc = new XmlDocument();

            try
            {
                xmlDoc.Load(xmlPath);
            }
            catch
            {
                // If the template is missing or invalid, the document falls back to an empty root
                // element declared as gb2312.
                xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?><root/>");
            }

            // appid is set first, so when the template lacks it, it becomes the first appended
            // element.
            SetValue("appid", AppID, 0);
        }

        /// <summary>
        /// Names are lowercased and reused if present, so setting the same field twice overwrites
        /// it. Fields missing from the document are appended in call order.
        /// </summary>
        public void SetValue(string name, string value, int type)
        {
            name = name.ToLower();
            XmlNode node = xmlDoc.DocumentElement.SelectSingleNode(name);

            if (node == null)
            {
                node = xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateNode("element", name, ""));
            }
            if (type == 1)
            {
                node.InnerText = "";
                // Type 1 wraps the value in CDATA, changing any "]]>" to "]]&gt;" so the section
                // cannot close early. The receiver sees the altered text, and a null value throws
                // here.
                node.AppendChild(xmlDoc.CreateCDataSection(value.Replace("]]>", "]]&gt;")));
            }
            else
            {
                // Plain assignment lets InnerText escape characters such as < and &.
                node.InnerText = value;
            }
        }
        public string GetValue(string name)
        {
            // Unlike SetValue, the name is not lowercased. A missing node yields the string
            // "null", not a null reference.
            XmlNode node = xmlDoc.DocumentElement.SelectSingleNode(name);
            if (node != null)
            {
                return node.InnerText;
            }
            else
                return "null";

        }

        public void SendHttpData()
        {
            XmlDocument m_xmldoc = new XmlDocument();
            // Empty entries are skipped, so "A|B|" posts to A and then B. The loop stops early at
            // the first status "1" or the first unreadable reply, and later URLs are not
            // contacted.
            foreach (string url in urls.Split('|'))
            {
                if (url == "")
                    continue;

                System.Net.WebRequest request;
                string content;
                request = System.Net.WebRequest.Create(url);
                request.Method = "POST";

                content = xmlDoc.InnerXml;
                // Each endpoint gets the same document body, encoded as gb2312 to match the
                // declared encoding.
                byte[] bs = Encoding.GetEncoding("gb2312").GetBytes(content);
                System.IO.Stream newStream = request.GetRequestStream();
                newStream.Write(bs, 0, bs.Length);

                newStream.Close();

                // 响应结果
                System.Net.WebResponse response = request.GetResponse();

                newStream = response.GetResponseStream();

                // 获取 RAW响应

                System.IO.StreamReader reader = new System.IO.StreamReader(newStream, Encoding.GetEncoding("gb2312"));

                string result = reader.ReadToEnd();
                reader.Close();
                try
                {  // 获取 XML对象

                    m_xmldoc.LoadXml(result);
                    string responseAppId = m_xmldoc.DocumentElement.SelectSingleNode("appid").InnerText;

                    string responseStatus = m_xmldoc.DocumentElement.SelectSingleNode("status").InnerText;
                    string responseMessage = m_xmldoc.DocumentElement.SelectSingleNode("body/message").InnerText;

                    // The message gets the responding appid in parentheses, so the user can tell
                    // which endpoint answered.
                    Message = responseMessage + "(" + responseAppId + "提示)";

                    Status = responseStatus;
                  
                        if (responseStatus == "1")
                        {
                            return;
                        }
                }
                catch {
                    // A reply that is not XML, or that lacks appid, status or body/message, sets
                    // Status to "1" with a generic message and stops the loop.
                    Status = "1";
                    Message = "请求数据错误！";
                    return;
                }
            }
        }

        /// <summary>
        /// Builds one zero-size iframe per URLS entry, empty ones included. Each iframe's query
        /// carries the signature, the email, the hashed password, the raw password and the cookie
        /// type. Loading the iframes in a browser lets each endpoint set its own cookies.
        /// </summary>
        public string SetCookie(string c_email,string c_password,string c_type)
        {
                     
            StringBuilder sb = new StringBuilder();
            foreach (string url in urls.Split('|'))
            {
                string password;
                // An empty password is sent empty rather than hashed, which is how logout clears
                // it.
                if (c_password != "")
                    password = Text.MD5(c_password, 32);
                else
                    password = "";

                sb.Append("<iframe width=\"0\" height=\"0\" src=\"" + url +
                    "?syskey=" + Text.MD5(c_email + syskey) +
                    "&email=" + Fetch.UrlEncode(c_email) +
                    "&password=" + password +
                    "&rawpassword=" + Fetch.UrlEncode(c_password) +
                    "&savecookie=" + Fetch.UrlEncode(c_type) + "\"></iframe>");
            }

            // The markup is also stored in HttpContext.Items for later code in the same request,
            // and returned.
            HttpContext.Current.Items["ApiCrossDomain"] = sb.ToString();
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the response with the current request document as uncached text/xml. It does
        /// not end the response.
        /// </summary>
        public void PrintXmlData()
        {
            System.Web.HttpContext.Current.Response.Clear();
            System.Web.HttpContext.Current.Response.ContentType = "text/xml";
            System.Web.HttpContext.Current.Response.Expires = 0;
            System.Web.HttpContext.Current.Response.Write("<?xml version=\"1.0\" encoding=\"gb2312\"?>\n");
            System.Web.HttpContext.Current.Response.Write(xmlDoc.DocumentElement.OuterXml);
        }
    }
}
