/*
 * Runs SQL through the provider and connection string of the NetCMS entry in the application
 * config, which are looked up on every call. CreateCommand opens a connection and hands it over
 * with the command. Each Execute method then owns closing that connection.
 */
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace NetCMS.DALProfile
{
	/// <summary>
	/// 数据库操作：连接串与数据提供程序取自 web.config 中名为 NetCMS 的连接字符串
	/// </summary>
	public class DbHelper
	{
		private static ConnectionStringSettings Setting
		{
			get { return ConfigurationManager.ConnectionStrings["NetCMS"]; }
		}

		private static DbProviderFactory Factory
		{
			get { return DbProviderFactories.GetFactory(Setting.ProviderName); }
		}

		public static DbParameter MakeParam(string name, object value)
		{
			// The parameter comes from the same provider factory as the commands, so its type
			// matches the connection.
			DbParameter p = Factory.CreateParameter();
			p.ParameterName = name;
			p.Value = value;
			return p;
		}

		private static DbCommand CreateCommand(CommandType cmdType, string cmdText, DbParameter[] parms)
		{
			DbConnection conn = Factory.CreateConnection();
			conn.ConnectionString = Setting.ConnectionString;
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandType = cmdType;
			cmd.CommandText = cmdText;
			// A params argument is an empty array when no parameters are given, so this check only
			// guards an explicit null.
			if (parms != null)
			{
				cmd.Parameters.AddRange(parms);
			}
			conn.Open();
			return cmd;
		}

		public static IDataReader ExecuteReader(CommandType cmdType, string cmdText, params DbParameter[] parms)
		{
			// CloseConnection ties the connection to the reader, so the caller must dispose the
			// reader to close it.
			return CreateCommand(cmdType, cmdText, parms).ExecuteReader(CommandBehavior.CloseConnection);
		}

		public static DataTable ExecuteTable(CommandType cmdType, string cmdText, params DbParameter[] parms)
		{
			using (DbCommand cmd = CreateCommand(cmdType, cmdText, parms))
			using (cmd.Connection)
			{
				DbDataAdapter da = Factory.CreateDataAdapter();
				da.SelectCommand = cmd;
				DataTable dt = new DataTable();
				da.Fill(dt);
				return dt;
			}
		}

		public static int ExecuteNonQuery(CommandType cmdType, string cmdText, params DbParameter[] parms)
		{
			using (DbCommand cmd = CreateCommand(cmdType, cmdText, parms))
			using (cmd.Connection)
			{
				return cmd.ExecuteNonQuery();
			}
		}

		public static object ExecuteScalar(CommandType cmdType, string cmdText, params DbParameter[] parms)
		{
			using (DbCommand cmd = CreateCommand(cmdType, cmdText, parms))
			using (cmd.Connection)
			{
				return cmd.ExecuteScalar();
			}
		}
	}
}
