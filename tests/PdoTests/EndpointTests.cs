/*
 * Posts XML requests to api/pdo.aspx the way a partner site would, one or more per action. It
 * checks the status and message of each answer and the rows left behind. Register gives each test
 * a fresh member, so no two tests share a name.
 */
using Xunit;
using static PdoTests.Site;

namespace PdoTests;

/// <summary>What a partner site gets from api/pdo.aspx for each action.</summary>
[Collection("site")]
public class EndpointTests
{
    /// <summary>
    /// The XML elements a registration sends after username, action and syskey.
    /// </summary>
    const string RegFields = "<password>pw1</password><email>a@b.c</email><gender>0</gender><question>q</question><answer>a</answer>";
    readonly Site site;

    public EndpointTests(Site site) => this.site = site;

    string Register()
    {
        string name = Name();
        Assert.Equal("0 注册成功！", Answer(site.Post(name, "reguser", RegFields)));
        return name;
    }

    string Login(string name, string password) => Answer(site.Post(name, "login", $"<password>{password}</password>"));

    [Fact]
    public void CheckNameTellsFreeFromTaken()
    {
        Assert.Equal("0 已通过检测，可以使用", Answer(site.Post(Name(), "checkname")));
        Assert.Equal("1 此注册名已被占用或禁用", Answer(site.Post(Register(), "checkname")));
    }

    [Fact]
    public void RegUserWritesTheUserAndRefusesEmptyPasswordOrTakenName()
    {
        string name = Register();
        // Expects the password and the answer stored as 16-character MD5 and gender 0 stored as
        // Sex 1. It also expects exactly one profile row and one points-history row joined through
        // UserNum, with sqlite3 separating the columns by |.
        Assert.Equal(Md5("pw1") + "|a@b.c|1|q|" + Md5("a") + "|1|1", site.Sql("select u.UserPassword, u.Email, u.Sex, u.PassQuestion, u.PassKey," +
            " count(distinct f.ID), count(distinct g.Id) from NT_sys_user u" +
            $" join NT_sys_userfields f on f.userNum = u.UserNum join NT_user_Ghistory g on g.userNum = u.UserNum where u.UserName = '{name}'"));
        // A fresh name with an empty password is refused, and then the taken name is refused.
        Assert.Equal("1 参数非法，操作失败！", Answer(site.Post(Name(), "reguser", RegFields.Replace("pw1", ""))));
        Assert.Equal("1 注册失败，用户名已经被占用", Answer(site.Post(name, "reguser", RegFields)));
    }

    [Fact]
    public void LoginChecksThePasswordAndLogoutAnswers()
    {
        string name = Register();
        Assert.Equal("0 Login Successed.", Login(name, "pw1"));
        // A wrong password answers status 1 with the member's name appended.
        Assert.Equal("1 登陆验证不成功" + name, Login(name, "bad"));
        Assert.Equal("0 Logout Successed.", Answer(site.Post(name, "logout")));
    }

    [Fact]
    public void UpdateChangesTheRowOrSaysThereIsNothingToChange()
    {
        string name = Register();
        // Sex stays 1 for gender 0, as at registration, and a later login with pw2 shows the
        // password changed.
        Assert.Equal("0 更新信息成功！", Answer(site.Post(name, "update",
            "<password>pw2</password><email>n@b.c</email><gender>0</gender><question>q2</question><answer/>")));
        Assert.Equal("n@b.c|1|q2", site.Sql($"select Email, Sex, PassQuestion from NT_sys_user where UserName = '{name}'"));
        Assert.Equal("0 Login Successed.", Login(name, "pw2"));
        // With every field element empty there is nothing to write, and the answer is still status
        // 0.
        Assert.Equal("0 没有需要更新的信息！", Answer(site.Post(name, "update", "<password/><email/><gender/><question/><answer/>")));
    }

    [Fact]
    public void DeleteRemovesEveryNamedUser()
    {
        string a = Register(), b = Register();
        // Both names go comma-separated in the single username element.
        Assert.Equal("0 已成功地删除了指定用户！", Answer(site.Post(a + "," + b, "delete")));
        Assert.Equal("0", site.Sql($"select count(*) from NT_sys_user where UserName in ('{a}', '{b}')"));
    }

    [Fact]
    public void LockRefusesLoginUntilUnlocked()
    {
        string name = Register();
        Assert.Equal("0 锁定操作成功！", Answer(site.Post(name, "lock", "<userstatus>1</userstatus>")));
        // Lock sets isLock to 1, and login is refused until userstatus 0 clears it. An empty
        // userstatus names no operation.
        Assert.Equal("1", site.Sql($"select isLock from NT_sys_user where UserName = '{name}'"));
        Assert.Equal("1 登陆验证不成功" + name, Login(name, "pw1"));
        Assert.Equal("0 解锁操作成功！", Answer(site.Post(name, "lock", "<userstatus>0</userstatus>")));
        Assert.Equal("0 Login Successed.", Login(name, "pw1"));
        Assert.Equal("1 没有指定操作类型！", Answer(site.Post(name, "lock", "<userstatus/>")));
    }

    [Fact]
    public void GetInfoAnswersTheUsersFields()
    {
        string name = Register();
        // The fields are written straight into both tables so the answer can be matched against
        // known values.
        site.Sql($"update NT_sys_user set Email = 'g@h.i', PassQuestion = 'q', RealName = 'Real' where UserName = '{name}';" +
            "update NT_sys_userfields set QQ = '11', MSN = 'm', FaTel = 't', WorkTel = 'mo', Address = 'ad'" +
            $" where userNum = (select UserNum from NT_sys_user where UserName = '{name}')");
        var info = site.Post(name, "getinfo");
        Assert.Equal("0 数据查询完毕！", Answer(info));
        string body = "";
        foreach (string field in new[] { "email", "question", "gender", "truename", "qq", "msn", "telephone", "mobile", "address", "userip", "experience", "ticket", "userstatus" })
            body += info.SelectSingleNode("root/body/" + field).InnerText.Trim() + "|";
        // The expected mapping reads truename from RealName, telephone from FaTel and mobile from
        // WorkTel, with userip 127.0.0.1. Gender reads back 0 although the row holds Sex 1.
        Assert.Equal("g@h.i|q|0|Real|11|m|t|mo|ad|127.0.0.1|10|20|1|", body);
        // jointime is a timestamp, so only its presence is checked.
        Assert.NotEqual("", info.SelectSingleNode("root/body/jointime").InnerText);
        Assert.Equal("1 所查询的用户不存在！", Answer(site.Post(Name(), "getinfo")));
    }

    [Fact]
    public void CheckEmailRefusesAHeldOrMalformedEmail()
    {
        string name = Register();
        site.Sql($"update NT_sys_user set Email = '{name}@h.i' where UserName = '{name}'");
        Assert.Equal($"1 电子邮件“{name}@h.i”已被使用！", Answer(site.Post(name, "checkemail", $"<email>{name}@h.i</email>")));
        // nodot@x is refused as malformed, while a free, well-formed address answers status 0 with
        // an empty message.
        Assert.Equal("1 请正确输入电子信箱", Answer(site.Post(name, "checkemail", "<email>nodot@x</email>")));
        Assert.Equal("0 ", Answer(site.Post(name, "checkemail", $"<email>free{name}@h.i</email>")));
    }

    [Fact]
    public void BadRequestsAreRefusedAndEachRequestIsLogged()
    {
        // A syskey that is not the MD5 of the username plus the shared key is refused. A request
        // with an empty appid and syskey gets a different message.
        Assert.Equal("1 非法请求。", Answer(site.Post(Name(), "checkname", syskey: "0123456789abcdef")));
        Assert.StartsWith("1 提交数据非法，操作中止！", Answer(site.PostRaw("<root><appid/><action>checkname</action><syskey/></root>")));
        string name = Name();
        Assert.Equal("1 未指定操作类型！", Answer(site.Post(name, "nosuch", "<password>secret</password>")));
        // The log keeps the username but writes the password as ***.
        string log = site.Log();
        Assert.Contains($"<username>{name}</username>", log);
        Assert.Contains("<password>***</password>", log);
        Assert.DoesNotContain("secret", log);
    }

    [Fact]
    public void GetHandOverSignsTheBrowserInAndOut()
    {
        string name = Register();
        // Browser keeps its own cookies, so the later client.aspx requests see the session set by
        // the hand-over.
        var browser = Browser();
        // The GET form carries the sign-in in the query: the short MD5 syskey, the 32-character
        // MD5 and raw password, and savecookie=0.
        string query = $"api/pdo.aspx?syskey={Md5(name + SysKey)}&username={name}&savecookie=0";
        Assert.Contains("<status>0</status>", site.Get(query + $"&password={Md5("pw1", 32)}&rawpassword=pw1", browser));
        Assert.Contains("syskey=***", site.Log());
        Assert.Contains("signed in: " + name + "<", site.Get("example/client.aspx", browser));
        // The bad password goes through the shared client, so the browser's session is left alone.
        Assert.StartsWith("1 ", Answer(site.GetXml(query + "&password=x&rawpassword=bad")));
        // Empty passwords sign the browser out.
        site.Get(query + "&password=&rawpassword=", browser);
        Assert.Contains("signed in: <", site.Get("example/client.aspx", browser));
        Assert.Equal("1 验证安全码不正确！", Answer(site.GetXml($"api/pdo.aspx?syskey=0123456789abcdef&username={name}&password=x")));
    }
}
