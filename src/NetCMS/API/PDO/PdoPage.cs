/*
 * Serves as a user-integration endpoint with two request paths. The first path is taken when the
 * query string has both syskey and username: the key is verified, then the user is signed in or
 * out through the session. Otherwise, __Initialize loads the posted XML body into xmlDoc and
 * __RequestData, CheckPost validates it, and Page_Load dispatches on the action element to a
 * handler. Each handler leaves its outcome in the shared status and message fields. __Finish then
 * writes them as an XML reply and logs the request, except getinfo, which builds its own document
 * in OutputData and sets __Finished so that reply is not written twice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml;
using System.IO;
using System.Web.SessionState;
using NetCMS.Content;
using NetCMS.Common;
using NetCMS.Global;
using NetCMS.DALProfile;
using NetCMS.Model;
using System.Collections.Specialized;
using NetCMS.Publish;

namespace NetCMS.API.PDO
{
/// <summary>
/// 友情扩展数据对象
/// </summary>
internal class Fetch
{
	/// <summary>
	/// Every member of Fetch reads HttpContext.Current, so these helpers only work while a request
	/// is being processed.
	/// </summary>
	public static HttpSessionState Session { get { return HttpContext.Current.Session; } }
	public static string MapPath(string url)
	{
		return HttpContext.Current.Server.MapPath(url);
	}
	public static void Trace(string s) 
	{
		HttpContext.Current.Response.Write(s);
	}
	/// <summary>
	/// Prepended to every table name in the SQL built below, e.g. "NT_" + "sys_user" gives
	/// NT_sys_user.
	/// </summary>
	public static string TablePrefix = "NT_";
	public static string UserIp
	{ 
		get
		{
			// X-Forwarded-For is returned only when both Via and X-Forwarded-For headers are
			// present, and then unchanged, so it can hold a comma-separated chain of addresses;
			// otherwise the socket address REMOTE_ADDR is used.
			if(HttpContext.Current.Request.ServerVariables["HTTP_VIA"] != null && HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null)
				return  HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
			else
				return  HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
		}
	}
	/// <summary>
	/// Returns null for a missing key, unlike PdoPage.Get, which returns an empty string.
	/// </summary>
	public static string Get(string key) 
	{
		return HttpContext.Current.Request.QueryString[key];
	}
	public static string UrlEncode(string str) 
	{
		return HttpUtility.UrlEncode(str);
	}
}

}

namespace NetCMS.API.PDO
{
public class PdoPage : System.Web.UI.Page
{
	/// <summary>
	/// Copied into the appid element of the getinfo reply by OutputData.
	/// </summary>
	private readonly string __AppId = string.Empty;
	/// <summary>
	/// Shared secret appended to the username before hashing in CheckPost and CheckSysKey.
	/// </summary>
	private readonly string __SysKey = string.Empty;

	/// <summary>
	/// 请求数据的 Xml 对象
	/// </summary>
	private XmlDocument xmlDoc;

	private string message;
	private string action;
	private string username;
	private string syskey;
	private string appid;
	private string userTrueIP;
	private int status;
	private readonly string[] __ReqAppIdList = new string[] { "dvbbs" , "powereasy" , "oblog", "other" };
	private NameValueCollection __RequestData;
	/// <summary>
	/// Extra name/value pairs that __Finish writes as child elements of body, after message.
	/// </summary>
	private NameValueCollection __ResponseChoiceList;
	private String __ResponseBodyMessage = "操作成功！";
	private bool __IsSuccess = true;
	/// <summary>
	/// Set once a reply has been written, so later __Finish calls return without writing a second
	/// XML document.
	/// </summary>
	private bool __Finished = false;
	private readonly Dictionary<string, string> __ApiCfg = null;
	/// <summary>
	/// Static so that concurrent requests serialize their writes to the single api.log file.
	/// </summary>
	private static readonly object __LogLock = new object();

	public PdoPage()
	{
		// Indexing the dictionary throws if SYSKEY or APPID is absent from pdo.config, so the page
		// cannot be constructed without both keys.
		__ApiCfg = new Config("./pdo.config").Dict;
		__SysKey = __ApiCfg["SYSKEY"];
		__AppId = __ApiCfg["APPID"];
	}	

	#region 保存COOKIE

	/// <summary>
	/// Query-string path, reached only after CheckSysKey has accepted syskey for this username. An
	/// empty password signs the user out; any other password is checked by CheckLogin using
	/// rawpassword.
	/// </summary>
	private void SaveUserCookie() 
	{
		syskey = Text.SqlEncode(Get("syskey")).Trim();
		username=Text.SqlEncode(Get("username")).Trim();
		// An apostrophe in the name ends the method early; Page_Load still calls __Finish
		// afterwards with whatever status and message hold.
		if(username.IndexOf("'")>0)
			return;
		string password=Text.SqlEncode(Get("password")).Trim();
		// Get never returns null, so Trim cannot fail here; a non-numeric savecookie makes
		// int.Parse below throw FormatException.
		string savecookie=Get("savecookie").Trim();
		string rawPassword = Get("rawpassword").Trim();
		if (savecookie == "") 
		{
			savecookie = "0";
		}
		
		int date=0;

		// Maps the savecookie code to a number of days: 0 gives 0, 1 gives 7, 2 gives 30, 3 gives
		// 365, and any other number gives 0. For example, savecookie=2 yields date 30.
		switch(int.Parse(savecookie))
		{
			case 0:
				date=0;
				break;
			case 1:
				date=7;
				break;
			case 2:
				date=30;
				break;
			case 3:
				date=365;
				break;
			default:
				date=0;
				break;
		}

		// An empty password is treated as sign-out: the SITEINFO entry, response cookies and the
		// whole session are cleared, and status stays at its default 0.
		if (password == "") 
		{
			this.Context.Session.Remove("SITEINFO");
			Response.Cookies.Clear();			
			Session.Clear();
		} 
		else 
		{
			userTrueIP = Fetch.UserIp;
			if (!CheckLogin(SqlEncode(username), rawPassword, date))
			{
				return;
			}
			// Writes the success reply immediately; the __Finish at the end of Page_Load then
			// returns at once. On failure, the return above leaves the status and message set by
			// CheckLogin for that later call.
			__Finish();
		}
		
	}

	#endregion

	#region 检测POST数据

	/// <summary>
	/// 检测Post
	/// </summary>
	/// <returns>检测结果</returns>
	private bool CheckPost() 
	{
		// Reads direct children of root in the document loaded by __Initialize. appid, username,
		// action and syskey are required; userip is optional.
		XmlNode appIdNode=xmlDoc.SelectSingleNode("root/appid");	 
		XmlNode usernameNode=xmlDoc.SelectSingleNode("root/username");
		XmlNode actionNode=xmlDoc.SelectSingleNode("root/action");
		XmlNode syskeyNode=xmlDoc.SelectSingleNode("root/syskey");
		XmlNode userIpNode=xmlDoc.SelectSingleNode("root/userip");
		if (appIdNode == null || usernameNode == null || actionNode == null || syskeyNode == null)
		{
			message = "提交数据非法，操作中止！"+appIdNode+","+usernameNode;
			status=1;
			return false;
		}
		appid=appIdNode.InnerText.Trim();
		username=usernameNode.InnerText.Trim();
		syskey=syskeyNode.InnerText.Trim();
		action=actionNode.InnerText.Trim();
		// A client-supplied userip takes precedence; an absent or blank value falls back to the
		// address taken from the request headers.
		userTrueIP = userIpNode == null ? "" : userIpNode.InnerText.Trim();
		if (userTrueIP == "")
			userTrueIP = Fetch.UserIp;
		if(username.IndexOf("'")>0)
		{
			status=1;
			message="参数非法，操作中止！";
			return false;
		}
		//检查SysKey
		if (syskey != Text.MD5 (username+__SysKey))
		{
			// Reached when syskey differs from Text.MD5(username + __SysKey). For example, user
			// "bob" with key K must send MD5("bob"+K). Only the default Text.MD5 form is accepted
			// here, whereas ValidateMD5 also tries the 32-length form.
			status=1;
			message = "非法请求。";
			return false;
		}
		return true;
	}

	#endregion

	#region 用户名检测

	/// <summary>
	/// Counts sys_user rows with this name: a count of 0 gives status 0 (name available), any other
	/// count gives status 1. The reader is disposed on every branch.
	/// </summary>
	private void CheckName() 
	{
		string code;
		IDataReader rd_username;
		code="select count(username) from "+Fetch.TablePrefix+"sys_user where username='"+Text.SqlEncode(username)+"'";
		rd_username=DbHelper.ExecuteReader(CommandType.Text,code,null);
					
		// Read returns false only if the query yields no row at all; a COUNT query normally
		// returns exactly one.
		if(rd_username.Read()==false)
		{
			rd_username.Dispose();
			status=1;
			message="用户名检测失败！";
		}
		else
		{
			if(Convert.ToInt32(rd_username[0])==0)
			{
				message="已通过检测，可以使用";
				status=0;
			}
			else
			{
				message="此注册名已被占用或禁用";
				status=1;
			}
			rd_username.Dispose();
		}		
	}

	#endregion

	#region 用户资料获取

	/// <summary>
	/// 获取用户资料
	/// </summary>
	private void GetInfo() 
	{
		// Replaces the request document with the reply template. OutputData skips its own reload
		// for getinfo, so the nodes filled here are the ones sent back, with appid, status and
		// message added there.
		xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?><root><appid/><status>0</status><body><message/><email/><question/><answer/><savecookie/><truename/><gender/><birthday/><qq/><msn/><mobile/><telephone/><address/><zipcode/><homepage/><userip/><jointime/><experience/><ticket/><valuation/><balance/><posts/><userstatus/></body></root>");

		// Joins the user row to its userfields row on usernum; only the first matching row is
		// used.
		string sql="select * from "+Fetch.TablePrefix+"sys_user a  inner join  "+Fetch.TablePrefix+"sys_userfields b  on  b.usernum=a.usernum where a.username='"+Text.SqlEncode(username)+"'";
		DataTable dt=DbHelper.ExecuteTable(CommandType.Text,sql,null);
		if (dt .Rows.Count <1) 
		{
			status=1;
			message="所查询的用户不存在！";
		} 
		else 
		{
			DataRow dr=dt.Rows[0];
			xmlDoc.DocumentElement.SelectSingleNode("body/email").InnerText=dr["Email"].ToString();
			xmlDoc.DocumentElement.SelectSingleNode("body/question").InnerText=dr["PassQuestion"].ToString();
			xmlDoc.DocumentElement.SelectSingleNode("body/answer").InnerText=dr["PassKey"].ToString();
			// Gender codes are inverted between the database and the reply: stored Sex "1" is sent
			// as "0" and "0" as "1". Any other value leaves gender empty. UpdateUser and RegUser
			// apply the same inversion in reverse.
			if(dr["Sex"].ToString()=="1")//注意，特殊！
			{
				xmlDoc.DocumentElement.SelectSingleNode("body/gender").InnerText="0";
			}
			else if(dr["Sex"].ToString()=="0")
			{
				xmlDoc.DocumentElement.SelectSingleNode("body/gender").InnerText="1";
			}
			xmlDoc.DocumentElement.SelectSingleNode("body/homepage").InnerText="";//没有此项目
			xmlDoc.DocumentElement.SelectSingleNode("body/qq").InnerText=dr["qq"].ToString();
			xmlDoc.DocumentElement.SelectSingleNode("body/msn").InnerText=dr["msn"].ToString();
			// The database column fatel fills telephone, and WorkTel fills mobile.
			xmlDoc.DocumentElement.SelectSingleNode("body/telephone").InnerText=dr["fatel"].ToString();//注意特殊！ 真实电话
			xmlDoc.DocumentElement.SelectSingleNode("body/mobile").InnerText=dr["WorkTel"].ToString();//注意，特殊！！ 移动
			xmlDoc.DocumentElement.SelectSingleNode("body/address").InnerText=dr["Address"].ToString();//注意，特殊！！！联系地址
			xmlDoc.DocumentElement.SelectSingleNode("body/userip").InnerText=dr["LastIP"].ToString();
			xmlDoc.DocumentElement.SelectSingleNode("body/jointime").InnerText=dr["RegTime"].ToString();
			xmlDoc.DocumentElement.SelectSingleNode("body/experience").InnerText=dr["iPoint"].ToString();
			xmlDoc.DocumentElement.SelectSingleNode("body/ticket").InnerText=dr["gPoint"].ToString();
			xmlDoc.DocumentElement.SelectSingleNode("body/posts").InnerText="";//没有此项目
			// Maps isLock to the reply code: "0" gives 1, "1" gives 2, and any other value leaves
			// 0.
			int userstatus=0;
			if(dr["isLock"].ToString()=="0")//注意，特殊！
			{
				userstatus=1;
			}
			if(dr["isLock"].ToString()=="1")
			{
				userstatus=2;
			}
			xmlDoc.DocumentElement.SelectSingleNode("body/userstatus").InnerText=userstatus.ToString();

			xmlDoc.DocumentElement.SelectSingleNode("body/truename").InnerText=dr["RealName"].ToString();
			status=0;
			message="数据查询完毕！";
		}
		
	}

	#endregion

	#region 用户登陆

	/// <summary>
	/// 用户登录
	/// </summary>
	private void UserLogin() 
	{
		// Read from the root element; a request without a password element throws
		// NullReferenceException. savecookie comes from the query string, not from the XML.
		string rawpassword=xmlDoc.DocumentElement.SelectSingleNode("password").InnerText.Trim();
		string savecookie=Get("savecookie");
		int date=0;
		if (savecookie == "") 
		{
			savecookie = "0";
		}

		switch(int.Parse(savecookie))
		{
			case 0:
				date=0;
				break;
			case 1:
				date=7;
				break;
			case 2:
				date=30;
				break;
			case 3:
				date=365;
				break;
			default:
				date=0;
				break;
		}
		// On failure, message has already been set by CheckLogin.
		if (!CheckLogin(SqlEncode(username), rawpassword, date))
		{
			status=1;
		}
		else 
		{
			status=0;
			message="Login Successed.";
		}
	}

	#endregion

	#region IsDeniedIp

	/// <summary>
	/// Denied the current login user or guest.
	/// </summary>
	/// <returns>Whether has been denied.</returns>
	public bool IsDeniedIp() {
		// Returns false for every caller, so the denied-IP branch in CheckLogin is not taken.
		return false;
	}

	#endregion

	#region 检查登陆合法性

	public bool CheckLogin(string name,string password,int saveDays) 
	{
		if (IsDeniedIp ()) {

			//清除session
			Fetch.Session.Clear();

			status = 1;
			message = "对不起，你所在的IP段已被拒绝登录本论坛。";
			return false;
		}	
		
		// Blank input sets status and message but does not return, so Login still runs; if it
		// fails, its own message replaces this one.
		if (name.Trim () == string.Empty  || password.Trim () == string.Empty)
		{
			status = 1;
			message =  "没有输入用户名或密码";
		}

		GlobalUserInfo userinfo;
		
		// On success, userinfo is stored through Global.Current.Set; every other EnumLoginState is
		// reported as a failure with the name appended to the message.
		EnumLoginState loginState = Login(name,password,out userinfo);
		
		if (loginState == EnumLoginState .成功)
		{
			Global.Current.Set(userinfo);
		}
		else
		{
			status = 1;
			message = "登陆验证不成功"+name;
			return false;
		}
		return true;
	}

	#endregion

	#region 退出系统

	private void Logout() 
	{
		// Unlike the sign-out in SaveUserCookie, this removes only the SITEINFO entry and the
		// cookies, leaving the rest of the session.
		this.Context.Session.Remove("SITEINFO");
		Response.Cookies.Clear();
		status = 0;
		message = "Logout Successed.";
	}

	#endregion

	#region 输出信息
	
	private void OutputData() 
	{
		// Page_Load calls this only for getinfo, whose document GetInfo has already built; for any
		// other action a minimal template would be loaded first.
		if(action != "getinfo")
			xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?>\n<root><appid>Dvbbs bbs</appid><status>0</status><body><message/></body></root>");
		xmlDoc.DocumentElement.SelectSingleNode("appid").InnerText=__AppId;
		xmlDoc.DocumentElement.SelectSingleNode("status").InnerText=status.ToString();
		// "]]>" is rewritten so the message cannot close the CDATA section early; the replacement
		// text appears literally in the reply.
		XmlNode mNode = xmlDoc.CreateCDataSection(message.Replace("]]>","]]&gt;"));
		xmlDoc.DocumentElement.SelectSingleNode("body/message").AppendChild(mNode);
		// Clear discards anything already buffered, so the reply holds only this document, saved
		// with the declared gb2312 encoding.
		Response.Clear();
		Response.ContentType = "text/xml";
		Response.Charset = "gb2312";
		xmlDoc.Save(Response.OutputStream);
	}

	#endregion

	#region 删除用户

	/// <summary>
	/// 删除用户，这里一次可以删除多个
	/// </summary>
	private void DeleteUser() 
	{
		// username holds a comma-separated list, e.g. "a,b" becomes IN ('a','b'). Split always
		// returns at least one element, so the list text is never empty, and an empty name yields
		// IN ('').
		string[] userlist=username.Split(',');
		string UserListSQL="";
		for (int i=0;i<userlist.Length;++i) 
		{
			UserListSQL+="'"+SqlEncode(userlist[i])+"',";
		}
		status=0;
		if(UserListSQL!="")
		{
			// Drops the trailing comma left by the loop.
			UserListSQL=UserListSQL.Substring(0,UserListSQL.Length -1);

			string sql="delete from  "+Fetch.TablePrefix+"sys_user where username in ("+UserListSQL+")";
			try
			{
				// Any exception from the delete is reported as status 1 instead of propagating.
				DbHelper.ExecuteNonQuery(CommandType.Text,sql,null);
				message="已成功地删除了指定用户！";
			} 
			catch 
			{
				status=1;
				message="数据库操作失败！";//数据库操作失败
			}
		}
	}

	#endregion

	#region 锁定或解锁用户

	/// <summary>
	/// 锁定/解锁指定用户
	/// </summary>
	private void LockUser() 
	{		
		// A missing userstatus element throws NullReferenceException here, outside the try below.
		string userstatusText = xmlDoc.SelectSingleNode("root/userstatus").InnerText;
		if (userstatusText == "") 
		{
			status=1;
			message="没有指定操作类型！";
		} 
		else 
		{
			try 
			{
				int UserStatus=Convert.ToInt32(userstatusText);
				// Only 1 locks; every other number unlocks, e.g. "2" sets islock=0. Non-numeric
				// text throws FormatException, which the catch reports as a parameter error.
				if(UserStatus!=1)
					UserStatus=0;
				string sql="update "+Fetch.TablePrefix+"sys_user set islock="+UserStatus+" where username='"+SqlEncode(username)+"'";
				DbHelper.ExecuteNonQuery(CommandType.Text , sql, null);

				status=0;
				if(UserStatus==1)
					message="锁定操作成功！";
				else
					message="解锁操作成功！";
			} 
			catch 
			{
				status=1;
				message="参数错误，操作中止！";
			}
		}
	}

	#endregion

	#region 用户信息更新

	private void UpdateUser() 
	{
		string password,email,question,gender,answer;
		string updatetext="";
		// All five elements must be present in the request, or SelectSingleNode returns null and
		// the read throws.
		password=xmlDoc.SelectSingleNode("root/password").InnerText.Trim();
		email=SqlEncode(xmlDoc.SelectSingleNode("root/email").InnerText).Trim();
		gender=xmlDoc.SelectSingleNode("root/gender").InnerText.Trim();		
		question=SqlEncode(xmlDoc.SelectSingleNode("root/question").InnerText).Trim();
		answer=xmlDoc.SelectSingleNode("root/answer").InnerText.Trim();

		// The SET list is built only from non-empty fields. For example, a password with gender
		// "0" gives "[UserPassword]='<md5>',[sex]=1", and the password is stored hashed with
		// Text.MD5.
		if(password!="")
		{
			password=Text.MD5(password);
			updatetext+="[UserPassword]='"+password+"',";
		}
		if(email!="")
		{
			updatetext+="[Email]='"+email+"',";
		}
		// Uses the same inverted gender mapping as GetInfo; values other than "0" and "1" leave
		// sex unchanged.
		if(gender=="0")
		{
			updatetext+="[sex]=1,";
		}
		else
		{
			if(gender=="1")
			{
				updatetext+="[sex]=0,";
			}
		}
		if(question!="")
		{
			updatetext+="PassQuestion='"+question+"',";
		}
		
		if(updatetext!="")
		{
			// Removes the trailing comma before the SET list is used.
			updatetext=updatetext.Substring(0,updatetext.Length-1);
			string sql="update "+Fetch.TablePrefix+"sys_user set "+updatetext+" where username='"+SqlEncode(username) +"'";
			// An affected-row count of 0 means no user with this name exists, which is reported as
			// a failure.
			if(DbHelper.ExecuteNonQuery(CommandType.Text, sql, null) > 0)
			{ 
				status=0;
				message="更新信息成功！";
			}
			else
			{
				status=1;
				message="更新信息失败！"+sql;
			}
		}
		else
		{
			status=0;
			message="没有需要更新的信息！";
		}
	}

	#endregion

	#region 用户注册

	private void RegUser() 
	{
		// Group type "0" selects the registration parameters, which supply the default group
		// number and the starting points.
		string UserGroupType="0";
		string MemberID;
		string password,email,question,gender,answer;
		MemberID=SqlEncode(xmlDoc.SelectSingleNode("root/username").InnerText).Trim();

		email=SqlEncode(xmlDoc.SelectSingleNode("root/email").InnerText).Trim();
		password=xmlDoc.SelectSingleNode("root/password").InnerText.Trim();
		gender=xmlDoc.SelectSingleNode("root/gender").InnerText.Trim();
		// Inverted gender: request "0" is stored as Sex 1, and any other value, including empty,
		// is stored as Sex 0.
		if(gender=="0")
			gender="1";
		else
			gender="0";
		question=SqlEncode(xmlDoc.SelectSingleNode("root/question").InnerText);
		answer =xmlDoc.SelectSingleNode("root/answer").InnerText;

		// The answer is hashed only when one was given; an empty answer is stored as an empty
		// string.
		if(answer != "")
		{
			answer=Text.MD5(answer);
		} 
		if(password=="")
		{
			status = 1;
			message = "参数非法，操作失败！"; //非法参数
		}
		else 
		{
			#region 用户注册实际
			NetCMS.Content.user bpuser=new NetCMS.Content.user ();
			UserParam userparm=new UserParam();
			NetCMS.Model.User muser=new NetCMS.Model.User ();
			UserFields mUserFields=new UserFields ();
			UserGroup mUserGroup=new UserGroup() ;
			userparm=bpuser.UserParam(UserGroupType);
			string UserPassword=Text.MD5(password);

			// Random 12-character number that links the sys_user row, the userfields row and the
			// points history entry.
			string usernum=NetCMS.Common.Rand.Number(12);
			muser.Id=0;
			muser.UserNum=usernum;

		    // With no username, the text before the first "@" in the email becomes the username.
		    if(string.IsNullOrEmpty(MemberID))
		    {
			    try
			    {
				    muser.UserName=email.Split('@')[0];
			    }
			    catch 
			    {
				    message = "注册用户名错误";
				    status=1;
				    return;
			    }
		    }
			else
			{
				muser.UserName=MemberID;
			}
			if(bpuser.sel_username(muser.UserName)!=0)
			{
				// A nonzero result from sel_username means the name is already registered, so no
				// user is added.
				message = "注册失败，用户名已经被占用";
				status=1;
				string sql_deluser="delete from  "+Fetch.TablePrefix+"sys_user where username='"+muser.UserName+"'";
				DbHelper.ExecuteNonQuery (CommandType.Text , sql_deluser, null);
			}
			else
			{
				muser.NickName="";
				muser.RealName="";
				muser.UserPassword=UserPassword;
				muser.PassQuestion=question;
				muser.PassKey=answer;
				muser.CertType="";
				muser.CertNumber="";
				muser.Email=email;
				muser.mobile="";
				muser.IDcardFiles="";
				muser.EmailCode="";
				muser.EmailATF=0;
				muser.isIDcard=0;
				muser.isMobile=0;
				muser.MobileCode="";
				muser.OnlineTF=0;
				muser.OnlineTime=0;

				muser.ParmConstrNum=0;
				muser.isAdmin=0;
				muser.UserGroupNumber=userparm.RegGroupNumber;
				muser.Sex=Convert.ToInt32(gender);				
				muser.birthday=Convert.ToDateTime("1980-11-11");
				muser.Userinfo="";
				muser.UserFace=""+NetCMS.Publish.CommonData.getUrl()+"/sysImages/user/noHeadpic.gif";
				muser.userFacesize="80|80";
				muser.marriage=0;

				// setPoint is split on "|" into entry and registration points; e.g. "10|5" gives
				// iPoint 10 and gPoint 5. Fewer than two parts throws IndexOutOfRangeException.
				string[] strs=userparm.setPoint.Split('|');

				string enterpoint=strs[0];
				
				string regpoint=strs[1];
                
				muser.iPoint=Convert.ToInt32(enterpoint);
				muser.gPoint=Convert.ToInt32(regpoint);
				muser.cPoint=0;
				muser.aPoint=0;

				muser.isLock=0;
				
				muser.RegTime=DateTime.Now;
				muser.LastLoginTime=DateTime.Now;
				muser.OnlineTime=0;
				muser.OnlineTF=0;

				muser.LoginNumber=0;				
				muser.FriendClass="";
				muser.LoginLimtNumber=0;
				
				muser.LastIP=Fetch.UserIp;
				muser.SiteID="";
				muser.Addfriend="2";//好友验证

				//不允许其它人查看
				muser.isOpen=0;
				muser.ParmConstrNum=0;

				//基本信息
				mUserFields.province="";
				mUserFields.City="";
				mUserFields.Address="";
				mUserFields.Postcode="";
				mUserFields.FaTel="";
				mUserFields.WorkTel="";
				mUserFields.Fax="";
				mUserFields.QQ="";
				mUserFields.MSN="";

				//基本资料
				mUserFields.ID=0;
				mUserFields.userNum=usernum;
				mUserFields.character="";
				mUserFields.UserFan="";
				mUserFields.Nation="";
				mUserFields.nativeplace="";
				mUserFields.Job="";
				mUserFields.education ="";
				mUserFields.Lastschool ="";
				mUserFields.orgSch ="";

				NetCMS.Model.UserGhistory gv =new NetCMS.Model.UserGhistory ();
				gv.Id=0;
				gv.GhID=NetCMS.Common.Rand.Number(12);
				gv.ghtype=1;
				gv.Gpoint=muser.gPoint;
				gv.iPoint=mUserGroup.iPoint;
				gv.Money=0;
				gv.CreatTime=DateTime.Now;
				gv.userNum=muser.UserNum;
				gv.gtype=7;
				gv.content="注册获得";
				gv.SiteID=muser.SiteID;

				// Inserts run in order and stop at the first one that does not return 1; rows
				// already added by earlier calls stay in place.
				if(bpuser.Add_User (muser)==1&&
					bpuser.Add_userfields(mUserFields)==1&&
					bpuser.Add_Ghistory (gv) ==1	)
				{
					status=0;
					message="注册成功！";//注册成功
				}
				else
				{
					status=1;
					message="注册失败！"; //注册失败
				}

			}

			#endregion

		}
	}

	#endregion

	#region 检测用户Email

	private bool CheckEmail()
	{
		// Read from __RequestData, which holds URL-decoded top-level XML values. A missing or
		// empty email passes the check.
		string email = __RequestData["email"];
		if(null != email && email.Length>0)
		{
			// Requires only that "@" and "." occur somewhere in the text.
			if(-1==email.IndexOf("@") || -1==email.IndexOf("."))
			{
				__Throw ("请正确输入电子信箱");//请正确输入电子信箱。
				return false;
			}
			// Counts existing users with this exact email; any match ends the response through
			// __Throw.
			int iCount = int.Parse(DbHelper.ExecuteScalar(CommandType.Text,"SELECT COUNT(1) FROM "+Fetch.TablePrefix +"sys_user WHERE Email='"+SqlEncode(email)+"'").ToString());	
			if(iCount > 0)
			{
				__Throw("电子邮件“" +email+"”已被使用！");
				return false;
			}
		}

		return true;
	}

	#endregion

	#region 主方法

	/// <summary>
	/// 处理请求
	/// </summary>
	/// <param name="sender">发送者</param>
	/// <param name="e">事件对象</param>
	private void Page_Load(object sender, System.EventArgs e)
	{
		// Must run first: it sets the response encoding and, for the XML path, loads xmlDoc and
		// __RequestData, which CheckPost and the handlers read.
		__Initialize();

		// With both query values present, xmlDoc is never loaded, so this path must not reach
		// CheckPost or any XML handler.
		if (Get("syskey")!="" && Get("username")!="") 
		{
			//syskey验证
			if(!CheckSysKey())
			{
				this.message = "验证安全码不正确！";
				this.status = 1;
				__Throw(message);
				return;
			}

			SaveUserCookie();
		} 
		else if(CheckPost())
		{
			switch (this.action)
			{
				case "checkname":
					this.CheckName();
					break;
				case "reguser":
					this.RegUser();
					break;
				case "login":
					this.UserLogin();
					break;
				case "logout":
					this.Logout();
					break;
				case "update":
					this.UpdateUser();
					break;
				case "delete":
					this.DeleteUser();
					break;
				case "lock":
					this.LockUser();
					break;
				case "getinfo":
					this.GetInfo();
					this.OutputData();
					// OutputData has already written the reply, so the __Finish below must do
					// nothing.
					__Finished = true;
					break;
				case "checkemail":
					CheckEmail();
					break;
				default:
					this.message = "未指定操作类型！";
					this.status = 1;
					__Throw(message);
					break;	 	
			}
		}
		// Writes the status/message reply for every path unless one has already been written.
		__Finish();
	}

	#endregion

	#region Web Form Designer generated code

	override protected void OnInit(EventArgs e)
	{
		//
		// CODEGEN: This call is required by the ASP.NET Web Form Designer.
		//
		InitializeComponent();
		base.OnInit(e);
	}
	
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{   
		this.Load += new System.EventHandler(this.Page_Load);
	}
	#endregion

	#region 工具方法

	/// <summary>
	/// Returns "" for a missing or empty key, so callers can compare with "" and call Trim without
	/// null checks.
	/// </summary>
	private string Get(string key) 
	{
		if(string.IsNullOrEmpty((Request.QueryString[key])))
		{
		    return "";	
		}
		return Request.QueryString[key] ;
	}

	private string SqlEncode(string key) 
	{
		return Text.SqlEncode(key);
	}

	/// <summary>
	/// The user info is filled by PersonLogin; the returned state tells CheckLogin whether login
	/// succeeded.
	/// </summary>
	private EnumLoginState Login(string UserName,string PassWord,out GlobalUserInfo info)
	{
		NetCMS.Content.UserLogin mUserLogin=new NetCMS.Content.UserLogin();
		return mUserLogin.PersonLogin (UserName,PassWord,out info);
	}

	#endregion

	#region PDO独特方法

	/// <summary>
	/// 检查安全码
	/// </summary>
	/// <returns>是否验证成功</returns>
	private bool CheckSysKey()
	{
		// Both username and syskey must be non-empty. syskey must then equal either MD5 form of
		// username + __SysKey, as checked by ValidateMD5.
		string username = Request.QueryString["username"];
		if (null== username || 0==username.Length)
		{
			return false;
		}

		string syskey = Request.QueryString["syskey"];
		if (null == syskey || 0 == syskey.Length)
		{
			return false;
		}
		else if (!ValidateMD5(username + __SysKey, syskey))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// 验证MD5是否正确
	/// </summary>
	/// <param name="rawString"></param>
	/// <param name="md5String"></param>
	/// <returns></returns>
	private bool ValidateMD5(string rawString, string md5String)
	{
		if(null==rawString || 0 == rawString.Length || null == md5String || 0 == md5String.Length)
		{
			return false;
		}

		// Tries the default Text.MD5 output first, then the form produced with 32 as the second
		// argument. Comparison is case-sensitive, so a hash in the other letter case fails.
		string rawMD5_UTF8_16 = Text.MD5(rawString);
		if (rawMD5_UTF8_16 == md5String)
		{
			return true;
		}

		string rawMD5_UTF8_32 = Text.MD5(rawString, 32);
		if (rawMD5_UTF8_32 == md5String)
		{
		    return true;
		}

		return false;
	}
	
	/// <summary>
	/// 生成响应结果
	/// </summary>
	private void __Finish()
	{
		// Writes root with appid, status, needcookie and body/message directly to Response.Output.
		// The appid here is the literal NetCMS, not the configured __AppId.
		if (__Finished)
		{
		    return;
		}
		__Finished = true;
		XmlTextWriter xmlTextWriter = null;
		try
		{
			xmlTextWriter = new XmlTextWriter(Response.Output);
			xmlTextWriter.Formatting = Formatting.Indented;
			xmlTextWriter.WriteStartDocument();
			xmlTextWriter.WriteStartElement("root");
			xmlTextWriter.WriteStartElement("appid");
			xmlTextWriter.WriteString("NetCMS");
			xmlTextWriter.WriteEndElement();
			xmlTextWriter.WriteStartElement("status");
			xmlTextWriter.WriteString(status.ToString());
			xmlTextWriter.WriteEndElement();
			xmlTextWriter.WriteStartElement("needcookie");
			// needcookie is "1" only when the query string has needcookie=1, and "0" otherwise. It
			// is empty only if __Finish runs before __Initialize has created __RequestData.
			if (null != __RequestData)
			{
				xmlTextWriter.WriteString("1" == Request.QueryString["needcookie"] ? "1" : "0");
			}
			xmlTextWriter.WriteEndElement();
			xmlTextWriter.WriteStartElement("body");
			xmlTextWriter.WriteStartElement("message");
			xmlTextWriter.WriteString(message);
			xmlTextWriter.WriteEndElement();
			// Extra pairs are written in insertion order; entries with a null or empty key are
			// skipped.
			if (null != __ResponseChoiceList && 0 < __ResponseChoiceList.Count)
			{
				string __key = null;
				for (int __i = 0; __i < __ResponseChoiceList.Count; __i ++)
				{
					__key = __ResponseChoiceList.GetKey(__i);
					if (null != __key && 0 < __key .Length)
					{
						xmlTextWriter.WriteStartElement(__key);
						xmlTextWriter.WriteString(__ResponseChoiceList[__i]);
						xmlTextWriter.WriteEndElement();
					}
				}
			}
			xmlTextWriter.WriteEndElement();
			xmlTextWriter.WriteEndElement();
			xmlTextWriter.WriteEndDocument();

		}
		finally
		{
			if (null != xmlTextWriter )
			{
				xmlTextWriter.Close();
				xmlTextWriter = null;
			}
		}
		// The log file is opened with append=false, so it is overwritten on every call and holds
		// only the latest request.
		lock (__LogLock)
		using (StreamWriter __logWriter = new StreamWriter (Server.MapPath ("/Api/api.log"), false))
		{
			// XML body fields are logged only on the XML path, where neither query value is
			// present; __LogValue masks the sensitive values in every section.
			if (0 == Get("syskey").Length && 0 == Get("username").Length && null != __RequestData)
			{
				foreach (string __key in __RequestData.Keys)
				{
					__logWriter.Write("<" + __key + ">" + __LogValue(__key, __RequestData[__key]) + "</" + __key + ">\r\n");
				}
				__logWriter.Write("\r\n\r\n");
			}
			__logWriter.Write("Request.QueryString:\r\n");
			foreach (string __key in Request.QueryString.Keys)
			{
				__logWriter.Write(__key + "=" + __LogValue(__key, Request.QueryString[__key]) + "\r\n");
			}
			__logWriter.Write("Request.Form:\r\n");
			foreach (string __key in Request.Form.Keys)
			{
				__logWriter.Write(__key + "=" + __LogValue(__key, Request.Form[__key]) + "\r\n");
			}
		}
	}

	/// <summary>
	/// 日志中隐藏密码类字段与安全码的值
	/// </summary>
	private static string __LogValue(string key, string value)
	{
		// Masks any key containing "password" in any letter case, e.g. "rawpassword" or
		// "Password", and the key "syskey" exactly.
		if (null != key && (key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(key, "syskey", StringComparison.OrdinalIgnoreCase)))
		{
			return "***";
		}
		return value;
	}

	/// <summary>
	/// Creates the collection on first use; __Finish reads the underlying field directly and
	/// accepts null there.
	/// </summary>
	private NameValueCollection ResponseChoiceList
	{
		get
		{
			if (null == __ResponseChoiceList)
			{
				__ResponseChoiceList = new NameValueCollection();
			}
			return __ResponseChoiceList;
		}
	}

	/// <summary>
	/// 从数据流中读取 Xml
	/// </summary>
	private void __Initialize()
	{
		Response.ContentType = "text/xml";
		Response.ContentEncoding = System.Text.Encoding.GetEncoding("gb2312");
		// Created on every request, even when the query-string path returns early, so __Finish can
		// use it for needcookie.
		__RequestData = new NameValueCollection();
		
		// On the query-string path the body is not read and xmlDoc stays null.
		if (Get("syskey")!="" && Get("username")!="") {return;}
		XmlTextReader __xmlTextReader = null;
		try
		{
			// XML 读取工具
			__xmlTextReader = new XmlTextReader(Request.InputStream);
			// DTDs are rejected and no external resources are resolved, both while reading the
			// stream and in the document.
			__xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
			__xmlTextReader.XmlResolver = null;
			// XML 媒体实体
			xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			// 装载 XML
			xmlDoc.Load(__xmlTextReader );
			// Re-parses the loaded XML with a second reader, used to walk its elements one by one.
			__xmlTextReader = new XmlTextReader(new StringReader(xmlDoc.OuterXml));
			
			__xmlTextReader.WhitespaceHandling = WhitespaceHandling.None;
			__xmlTextReader.MoveToContent();
			
			string __value = string.Empty;
			while (__xmlTextReader.Read())
			{
				// Depth 1 selects the children of root. For example,
				// <root><action>login</action></root> stores action=login. A repeated name keeps
				// only the last value.
				if (1 == __xmlTextReader.Depth && __xmlTextReader.IsStartElement ())
				{
					__value = __xmlTextReader.ReadString();
					if (null==__value || 0 == __value.Length)
					{
						__RequestData[__xmlTextReader.Name] = string.Empty;
					} 
					else
					{
						// Values are URL-decoded before being stored, e.g. "a%40b" becomes "a@b".
						__RequestData[__xmlTextReader.Name] = Server.UrlDecode (__value);
					}
				}
			}
		}
		finally
		{
			if (null != __xmlTextReader)
			{
				__xmlTextReader.Close();
				__xmlTextReader = null;
			}
		}
	}

	/// <summary>
	/// 终止响应过程并提示服务端错误
	/// </summary>
	/// <param name="errorMessage"></param>
	private void __Throw(string errorMessage)
	{
		// Records the error and writes the reply, then Response.End stops the page, which throws
		// ThreadAbortException. If a reply was already written, __Finish adds nothing.
		this.__IsSuccess = false;
		this.__ResponseBodyMessage = "NetCMS Api 错误提示：" + errorMessage;
		this.status = 1;
		this.message = errorMessage;
		this.__Finish();
		Response.End();
	}

	#endregion
}
}
