<%@ Page Language="C#" %>
<%-- Example of a CMS page (an SNS page with sns=1) pushing one action to every partner in /api/pdo.config:
     the action and its fields come from the query string, e.g. client.aspx?action=checkname&username=alice.
     Served with the site through the link site/example. --%>
<script runat="server">
string Q(string key)
{
	return Request.QueryString[key] ?? "";
}

int N(string key)
{
	return Q(key) == "" ? 0 : int.Parse(Q(key));
}

void Page_Load(object sender, EventArgs e)
{
	bool sns = Q("sns") == "1";
	dynamic api = sns ? (object)new NetSNS.API.Interface.PDOAction() : new NetCMS.API.PDO.PDOAction();
	string name = sns ? Q("email") : Q("username");
	switch (Q("action"))
	{
		case "login": api.Login(name, Q("password"), N("savedays")); break;
		case "logout": api.Logout(name); break;
		case "reguser": api.RegUser(Q("username"), Q("password"), N("experience"), N("money"), Q("sex"), Q("email"), "", Q("question"), Q("answer"), Q("truename"), Q("info"), "", "", Request.UserHostAddress, 0, true, ""); break;
		case "update": api.UpdateUser(Q("username"), Q("password"), Q("answer"), Q("email"), Q("question"), Q("truename"), Q("info"), "", Q("sex")); break;
		case "delete": api.DeleteUsers(name); break;
		case "lock": api.LockUser(name, N("userstatus")); break;
		case "checkname": api.CheckName(Q("username"), Q("email")); break;
		case "checkemail": Response.Write(api.checkEmail(Q("username"), Q("email"))); break;
		case "enabled": Response.Write(api.Enabled()); break;
		case "pdodata":
			dynamic data = sns ? (object)new NetSNS.API.Interface.PDOData() : new NetCMS.API.PDO.PDOData();
			data.SetValue(Q("name"), Q("value"), 1);
			data.SetValue("got", data.GetValue(Q("name")), 0);
			data.PrintXmlData();
			return;
	}
	NetCMS.Global.GlobalUserInfo user = Session["SITEINFO"] as NetCMS.Global.GlobalUserInfo;
	Response.Write("<p>done; signed in: " + (user == null ? "" : user.UserName) + "</p>");
}
</script>
