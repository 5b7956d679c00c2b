/*
 * Reads registration settings, counts members by name, and inserts member, profile and
 * points-history rows. The three Add methods share Insert, which uses reflection to build the
 * column list and parameters from the model's public fields. A model's field names must therefore
 * match its table's columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using NetCMS.API.PDO;
using NetCMS.DALProfile;
using NetCMS.Model;

namespace NetCMS.Content
{
	/// <summary>
	/// 会员注册相关的数据操作
	/// </summary>
	public class user
	{
		/// <summary>
		/// 读取注册参数（会员组编号、"登录积分|注册积分"）
		/// </summary>
		public UserParam UserParam(string type)
		{
			UserParam param = new UserParam();
			DataTable dt = DbHelper.ExecuteTable(CommandType.Text, "select RegGroupNumber,setPoint from " + Fetch.TablePrefix + "sys_param");
			// Only the first row is read, and an empty table makes Rows[0] throw.
			param.RegGroupNumber = dt.Rows[0]["RegGroupNumber"].ToString();
			param.setPoint = dt.Rows[0]["setPoint"].ToString();
			return param;
		}

		/// <summary>
		/// 该用户名已有的会员数
		/// </summary>
		public int sel_username(string username)
		{
			return Convert.ToInt32(DbHelper.ExecuteScalar(CommandType.Text, "select count(*) from " + Fetch.TablePrefix + "sys_user where UserName=@UserName", DbHelper.MakeParam("@UserName", username)));
		}

		public int Add_User(User model)
		{
			return Insert(Fetch.TablePrefix + "sys_user", model);
		}

		public int Add_userfields(UserFields model)
		{
			return Insert(Fetch.TablePrefix + "sys_userfields", model);
		}

		public int Add_Ghistory(UserGhistory model)
		{
			return Insert(Fetch.TablePrefix + "user_Ghistory", model);
		}

		/// <summary>
		/// 按模型的字段名插入一行（编号列 Id 由数据库生成）
		/// </summary>
		private int Insert(string table, object model)
		{
			List<string> columns = new List<string>();
			List<DbParameter> parms = new List<DbParameter>();
			foreach (FieldInfo field in model.GetType().GetFields())
			{
				// The comparison ignores case, so UserFields.ID is left out too.
				if (string.Equals(field.Name, "Id", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				columns.Add(field.Name);
				parms.Add(DbHelper.MakeParam("@" + field.Name, field.GetValue(model)));
			}
			// Columns and parameters come from the same list in the same order. For example,
			// fields Id, UserNum and UserName give insert into T (UserNum,UserName) values
			// (@UserNum,@UserName).
			string sql = "insert into " + table + " (" + string.Join(",", columns) + ") values (@" + string.Join(",@", columns) + ")";
			// Returns the number of affected rows.
			return DbHelper.ExecuteNonQuery(CommandType.Text, sql, parms.ToArray());
		}
	}
}
