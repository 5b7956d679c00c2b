/*
 * Checks a member's name and password against the user table and returns one login state. The user
 * info is filled only on success.
 */
using System;
using System.Data;
using NetCMS.API.PDO;
using NetCMS.DALProfile;
using NetCMS.Global;

namespace NetCMS.Content
{
	/// <summary>
	/// 会员登录验证
	/// </summary>
	public class UserLogin
	{
		public EnumLoginState PersonLogin(string username, string password, out GlobalUserInfo info)
		{
			info = null;
			DataTable dt = DbHelper.ExecuteTable(CommandType.Text, "select UserNum,UserName,UserPassword,isLock from " + Fetch.TablePrefix + "sys_user where UserName=@UserName", DbHelper.MakeParam("@UserName", username));
			if (dt.Rows.Count < 1)
			{
				return EnumLoginState.用户不存在;
			}
			// Only the first matching row is read.
			DataRow dr = dt.Rows[0];
			// The password is checked before the lock flag, so a locked member who gives a wrong
			// password gets 密码错误.
			if (dr["UserPassword"].ToString() != Text.MD5(password))
			{
				return EnumLoginState.密码错误;
			}
			if (Convert.ToInt32(dr["isLock"]) == 1)
			{
				return EnumLoginState.用户已锁定;
			}
			info = new GlobalUserInfo();
			info.UserNum = dr["UserNum"].ToString();
			info.UserName = dr["UserName"].ToString();
			return EnumLoginState.成功;
		}
	}
}
