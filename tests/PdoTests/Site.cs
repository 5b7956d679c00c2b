/*
 * A shared fixture for the site collection that saves pdo.config, starts the site with start.sh
 * and waits until it answers. It then gives the tests HTTP, SQL, config and log helpers. Dispose
 * writes the saved config back and stops the site, so settings changed by tests last until the
 * collection ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Xunit;

namespace PdoTests;

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

/// <summary>Serves the site with start.sh, as its users start it, and speaks to it over HTTP.</summary>
public class Site : IDisposable
{
    public const string Url = "http://127.0.0.1:8086/";
    public const string SysKey = "pdo-shared-key";
    readonly string root, configPath, config;
    readonly HttpClient http = new HttpClient { BaseAddress = new Uri(Url) };

    public Site()
    {
        // The site answers in gb2312, which .NET decodes only after code-page encodings are
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Walks up from the test binaries until a directory holds NetCMS.csproj.
        root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "NetCMS.csproj"))) root = Path.GetDirectoryName(root);
        configPath = Path.Combine(root, "site/api/pdo.config");
        config = File.ReadAllText(configPath);
        Run("bash", "start.sh");
        // Tries up to 61 times, one second apart. The filter stops catching at i = 60, so that
        // last failure ends the fixture, and any HTTP answer, even an error status, counts as
        // started.
        for (int i = 0; ; i++)
        {
            try { http.GetAsync("api/pdo.aspx").Wait(); break; }
            catch when (i < 60) { Thread.Sleep(1000); }
        }
    }

    public void Dispose()
    {
        File.WriteAllText(configPath, config);
        Run("bash", "start.sh stop");
    }

    /// <summary>
    /// Returns u plus 10 hex characters of a new Guid, a fresh name on each call.
    /// </summary>
    public static string Name() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10);

    public static string Md5(string s, int size = 16)
    {
        string hex = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
        // The default size of 16 takes hex characters 8 to 23, the same slice as MyMD5's
        // two-argument MD5.
        return size == 32 ? hex : hex.Substring(8, 16);
    }

    /// <summary>
    /// The syskey defaults to the short MD5 of the username plus SysKey, and the fields are spliced
    /// into root unescaped.
    /// </summary>
    public XmlDocument Post(string username, string action, string fields = "", string syskey = null) =>
        PostRaw($"<root><appid>test</appid><username>{username}</username><action>{action}</action><syskey>{syskey ?? Md5(username + SysKey)}</syskey>{fields}</root>");

    /// <summary>
    /// Reads bytes rather than text so that XmlDocument decodes them by the declared encoding.
    /// </summary>
    public XmlDocument PostRaw(string body) =>
        Xml(http.PostAsync("api/pdo.aspx", new StringContent(body)).Result.Content.ReadAsByteArrayAsync().Result);

    static XmlDocument Xml(byte[] bytes)
    {
        var doc = new XmlDocument();
        doc.Load(new MemoryStream(bytes));
        return doc;
    }

    /// <summary>"status message" of an answer.</summary>
    public static string Answer(XmlDocument doc) =>
        doc.SelectSingleNode("root/status").InnerText + " " + doc.SelectSingleNode("root/body/message").InnerText;

    /// <summary>
    /// Uses the absolute Url because a Browser client has no BaseAddress.
    /// </summary>
    public string Get(string pathAndQuery, HttpClient client = null) => (client ?? http).GetStringAsync(Url + pathAndQuery).Result;

    public XmlDocument GetXml(string pathAndQuery) => Xml(http.GetByteArrayAsync(pathAndQuery).Result);

    public static HttpClient Browser() => new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

    /// <summary>Sets one Item of site/api/pdo.config; the fixture puts the file back at the end.</summary>
    public void Set(string key, string value) =>
        File.WriteAllText(configPath, Regex.Replace(File.ReadAllText(configPath), $"(<Key>{key}</Key><Value>)[^<]*", "${1}" + value));

    /// <summary>
    /// Runs sqlite3 on the site database with the statement inside double quotes, so the statement
    /// cannot contain one. Columns come back joined by |.
    /// </summary>
    public string Sql(string sql) => Run("sqlite3", $"site/App_Data/netcms.db \"{sql}\"");

    public string Log() => File.ReadAllText(Path.Combine(root, "site/api/api.log"));

    string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = root, RedirectStandardOutput = true });
        // Reading the output to the end before WaitForExit keeps a full pipe from stalling both
        // processes. A non-zero exit fails the calling test.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, file + " " + args + " failed: " + output);
        return output.Trim();
    }
}
