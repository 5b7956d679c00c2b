/*
 * Plain field models for member, profile, group, points-history and registration-parameter data.
 * user.Insert writes each public field to a column of the same name, so renaming a field changes
 * the column it writes.
 */
using System;

namespace NetCMS.Model
{
	/// <summary>
	/// 会员（表 NT_sys_user）
	/// </summary>
	public class User
	{
		/// <summary>
		/// Insert leaves this field out, and the database fills it.
		/// </summary>
		public int Id;
		/// <summary>
		/// Links a member to its profile row and its points-history rows through their userNum
		/// fields.
		/// </summary>
		public string UserNum;
		public string UserName;
		public string NickName;
		public string RealName;
		/// <summary>
		/// PersonLogin compares this string with Text.MD5 of the entered password.
		/// </summary>
		public string UserPassword;
		public string PassQuestion;
		public string PassKey;
		public string CertType;
		public string CertNumber;
		public string Email;
		public string mobile;
		public string IDcardFiles;
		public string EmailCode;
		public int EmailATF;
		public int isIDcard;
		public int isMobile;
		public string MobileCode;
		public int OnlineTF;
		public int OnlineTime;
		public int ParmConstrNum;
		public int isAdmin;
		public string UserGroupNumber;
		public int Sex;
		/// <summary>
		/// An unset DateTime field holds DateTime.MinValue, and Insert passes that value on
		/// unchanged.
		/// </summary>
		public DateTime birthday;
		public string Userinfo;
		public string UserFace;
		public string userFacesize;
		public int marriage;
		public int iPoint;
		public int gPoint;
		public int cPoint;
		public int aPoint;
		/// <summary>
		/// PersonLogin refuses the member when this value is 1.
		/// </summary>
		public int isLock;
		public DateTime RegTime;
		public DateTime LastLoginTime;
		public int LoginNumber;
		public string FriendClass;
		public int LoginLimtNumber;
		public string LastIP;
		public string SiteID;
		public string Addfriend;
		public int isOpen;
	}

	/// <summary>
	/// 会员资料（表 NT_sys_userfields）
	/// </summary>
	public class UserFields
	{
		/// <summary>
		/// The field is named ID rather than Id, but Insert's case-insensitive check skips it as
		/// well.
		/// </summary>
		public int ID;
		public string userNum;
		public string province;
		public string City;
		public string Address;
		public string Postcode;
		public string FaTel;
		public string WorkTel;
		public string Fax;
		public string QQ;
		public string MSN;
		public string character;
		public string UserFan;
		public string Nation;
		public string nativeplace;
		public string Job;
		public string education;
		public string Lastschool;
		public string orgSch;
	}

	/// <summary>
	/// 会员组
	/// </summary>
	public class UserGroup
	{
		public int iPoint;
	}

	/// <summary>
	/// 积分历史（表 NT_user_Ghistory）
	/// </summary>
	public class UserGhistory
	{
		/// <summary>
		/// Insert skips this field as it does for User.Id.
		/// </summary>
		public int Id;
		public string GhID;
		public int ghtype;
		public int Gpoint;
		public int iPoint;
		public int Money;
		public DateTime CreatTime;
		public string userNum;
		public int gtype;
		public string content;
		public string SiteID;
	}

	/// <summary>
	/// 注册参数（表 NT_sys_param）
	/// </summary>
	public class UserParam
	{
		public string RegGroupNumber;
		public string setPoint;
	}
}
