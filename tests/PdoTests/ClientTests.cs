/*
 * Drives example/client.aspx for both clients. Each test points the URLS setting at a stub partner
 * or at the site's own endpoint, then checks the printed page and the database. Settings written
 * with Set stay in force for later tests in the shared collection.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;
using static PdoTests.Site;

namespace PdoTests;

/// <summary>PDOAction and PDOData of NetCMS (sns false) and NetSNS (sns true), called from example/client.aspx.</summary>
[Collection("site")]
public class ClientTests
{
    /// <summary>
    /// Partner is the stub handler the client calls out to, and Self is the site's own endpoint.
    /// Done marks a completed call in the page.
    /// </summary>
    const string Partner = Url + "partner/pdo.ashx", Self = Url + "api/pdo.aspx", Done = "<p>done;";
    readonly Site site;

    public ClientTests(Site site) => this.site = site;

    /// <summary>
    /// The sns flag picks the client: 1 for NetSNS, 0 for NetCMS.
    /// </summary>
    string Call(bool sns, string query) => site.Get($"example/client.aspx?sns={(sns ? 1 : 0)}&{query}");

    /// <summary>The query fields that name one user: its username and its email.</summary>
    static string Who(string name) => $"username={name}&email={name}@x.y";

    /// <summary>What keys the user: its username for NetCMS, its email for NetSNS.</summary>
    static string Key(bool sns, string name) => sns ? name + "@x.y" : name;

    [Theory, InlineData(false), InlineData(true)]
    public void LoginAndLogoutHandEveryPartnerAnIframe(bool sns)
    {
        // The partner is listed twice, so each call must write two identical iframes.
        site.Set("URLS", Partner + "|" + Partner);
        // Only the key field goes to the partner, URL-encoded, so the @ of an email becomes %40.
        string name = Name(), who = (sns ? "email=" : "username=") + WebUtility.UrlEncode(Key(sns, name));
        // The syskey is the 16-character MD5 of the key followed by the shared key.
        string src = $"<iframe width=\"0\" height=\"0\" src=\"{Partner}?syskey={Md5(Key(sns, name) + SysKey)}&{who}";
        string login = Call(sns, Who(name) + "&action=login&password=pw&savedays=7");
        // Login sends both the 32-character MD5 and the raw password, and savedays=7 becomes
        // savecookie=1.
        Assert.Equal(2, Regex.Matches(login, Regex.Escape(src + $"&password={Md5("pw", 32)}&rawpassword=pw&savecookie=1\"></iframe>")).Count);
        string logout = Call(sns, Who(name) + "&action=logout");
        // Logout sends empty passwords and savecookie=0.
        Assert.Equal(2, Regex.Matches(logout, Regex.Escape(src + "&password=&rawpassword=&savecookie=0\"></iframe>")).Count);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void RegUserIsUndoneLocallyWhenAPartnerRefuses(bool sns)
    {
        site.Set("URLS", Partner);
        string name = Name(), reg = Who(name) + "&action=reguser&password=pw&sex=0";
        Assert.Contains(Done, Call(sns, reg));
        string table = sns ? "NT_user" : "NT_sys_user";
        // The direct insert gives the local table a row with this name before the second
        // registration. The partner refuses that registration because the first call left it
        // holding the name, and the test then requires that no local row with the name remains.
        site.Sql($"insert into {table} (UserName, Email) values ('{name}', '{name}@x.y')");
        string refused = Call(sns, reg);
        Assert.Contains("user already held", refused);
        Assert.DoesNotContain(Done, refused);
        Assert.Equal("0", site.Sql($"select count(*) from {table} where UserName = '{name}'"));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void DeleteUsersDropsThemAtThePartner(bool sns)
    {
        site.Set("URLS", Partner);
        string a = Name(), b = Name();
        Assert.Contains(Done, Call(sns, Who(a) + "&action=reguser&password=pw"));
        Assert.Contains(Done, Call(sns, Who(b) + "&action=reguser&password=pw"));
        string names = Key(sns, a) + "," + Key(sns, b);
        // Both keys go comma-joined in one field. Registering b again succeeds only if the partner
        // dropped it.
        Assert.Contains(Done, Call(sns, (sns ? "email=" : "username=") + names + "&action=delete"));
        Assert.Contains(Done, Call(sns, Who(b) + "&action=reguser&password=pw"));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void SignedCallsArePassedByThePartner(bool sns)
    {
        site.Set("URLS", Partner);
        string who = Who(Name());
        // The info field carries six values separated by tabs (%09).
        Assert.Contains(Done, Call(sns, who + "&action=update&password=pw2&sex=1&info=h%09q%09m%09t%09mo%09a"));
        Assert.Contains(Done, Call(sns, who + "&action=lock&userstatus=1"));
        Assert.Contains(Done, Call(sns, who + "&action=checkname"));
        Assert.StartsWith("success" + Done, Call(sns, who + "&action=checkemail"));
    }

    [Fact]
    public void NetCmsCallsChangeTheRowsThatPdoPageKeeps()
    {
        // Pointed at the site itself, every call lands in NT_sys_user, so the rows can be read
        // back.
        site.Set("URLS", Self);
        string name = Name(), who = Who(name);
        Call(false, who + "&action=reguser&password=pw");
        Assert.Equal(Md5("pw"), site.Sql($"select UserPassword from NT_sys_user where UserName = '{name}'"));
        Call(false, who + "&action=lock&userstatus=1");
        Assert.Equal("1", site.Sql($"select isLock from NT_sys_user where UserName = '{name}'"));
        // The locked member's login is refused with the site's own message.
        Assert.StartsWith("登陆验证不成功" + name + "(NetCMS提示)", Call(false, who + "&action=login&password=pw"));
        Call(false, who + "&action=update&password=pw2&sex=1");
        // sqlite3 joins the two columns with a | character.
        Assert.Equal(Md5("pw2") + "|1", site.Sql($"select UserPassword, Sex from NT_sys_user where UserName = '{name}'"));
        Assert.StartsWith($"电子邮件“{name}@x.y”已被使用！(NetCMS提示)", Call(false, who + "&action=checkemail"));
        Assert.StartsWith("此注册名已被占用或禁用(NetCMS提示)", Call(false, who + "&action=checkname"));
        Call(false, "action=delete&username=" + name);
        Assert.Equal("0", site.Sql($"select count(*) from NT_sys_user where UserName = '{name}'"));
    }

    [Fact]
    public void EnabledFollowsEachClientsRule()
    {
        // Each tuple holds ENABLED, MAINSYSTEM and the two expected answers. In these rows NetCMS
        // answers False only when ENABLED is false while MAINSYSTEM is true, and NetSNS follows
        // ENABLED alone.
        foreach (var (enabled, main, cms, sns) in new[] { ("true", "true", "True", "True"), ("false", "true", "False", "False"), ("false", "false", "True", "False") })
        {
            site.Set("ENABLED", enabled);
            site.Set("MAINSYSTEM", main);
            Assert.StartsWith(cms + Done, Call(false, "action=enabled"));
            Assert.StartsWith(sns + Done, Call(true, "action=enabled"));
        }
        // Puts both settings back so that later tests see them enabled.
        site.Set("ENABLED", "true");
        site.Set("MAINSYSTEM", "true");
    }

    [Theory, InlineData(false), InlineData(true)]
    public void PdoDataPrintsTheRequestDocument(bool sns)
    {
        // The value b%26r arrives as b&r. It appears raw in CDATA under the given name and escaped
        // as &amp; in got, and both clients report appid NetCMS.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"gb2312\"?>\n<root><appid>NetCMS</appid><foo><![CDATA[b&r]]></foo><got>b&amp;r</got></root>",
            Call(sns, "action=pdodata&name=foo&value=b%26r").TrimEnd());
    }
}
