-- SQLite schema of the tables the PDO endpoint and its clients use.
create table NT_sys_user (
  Id integer primary key autoincrement,
  UserNum varchar(20), UserName varchar(50), NickName varchar(50), RealName varchar(50),
  UserPassword varchar(50), PassQuestion varchar(100), PassKey varchar(100),
  CertType varchar(20), CertNumber varchar(50), Email varchar(100), mobile varchar(50),
  IDcardFiles varchar(200), EmailCode varchar(50), EmailATF int, isIDcard int, isMobile int,
  MobileCode varchar(50), OnlineTF int, OnlineTime int, ParmConstrNum int, isAdmin int,
  UserGroupNumber varchar(20), Sex int, birthday datetime, Userinfo text, UserFace varchar(200),
  userFacesize varchar(20), marriage int, iPoint int, gPoint int, cPoint int, aPoint int,
  isLock int, RegTime datetime, LastLoginTime datetime, LoginNumber int, FriendClass text,
  LoginLimtNumber int, LastIP varchar(50), SiteID varchar(20), Addfriend varchar(10), isOpen int
);
create table NT_sys_userfields (
  ID integer primary key autoincrement,
  userNum varchar(20), province varchar(50), City varchar(50), Address varchar(200),
  Postcode varchar(20), FaTel varchar(50), WorkTel varchar(50), Fax varchar(50),
  QQ varchar(50), MSN varchar(100), character varchar(100), UserFan varchar(100),
  Nation varchar(50), nativeplace varchar(100), Job varchar(100), education varchar(50),
  Lastschool varchar(100), orgSch varchar(100)
);
create table NT_user_Ghistory (
  Id integer primary key autoincrement,
  GhID varchar(20), ghtype int, Gpoint int, iPoint int, Money int, CreatTime datetime,
  userNum varchar(20), gtype int, content varchar(200), SiteID varchar(20)
);
create table NT_sys_param (
  ID integer primary key autoincrement,
  RegGroupNumber varchar(20), setPoint varchar(50)
);
insert into NT_sys_param (RegGroupNumber, setPoint) values ('1', '10|20');
create table NT_user (
  Id integer primary key autoincrement,
  UserName varchar(50), Email varchar(100)
);
