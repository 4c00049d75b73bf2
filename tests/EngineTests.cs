/*
 * Checks Engine.PlanRoutes and Engine.Configuration against a profile that has been through a JSON
 * round trip, as the window saves it. The Launcher and Worker paths share one package folder and
 * must end up on a single Codex route that uses the main proxy. Telegram has its own proxy, stored
 * under an upper-case key with a DPAPI-protected secret, and gets a separate route. Disabled
 * programs drop out, malformed settings throw InvalidOperationException, and the embedded
 * Engine.zip must hold the engine executable and exactly one installer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using WelteRel;
using Xunit;

public class EngineTests
{
    /// <summary>
    /// Launcher and Worker sit in the same package folder; PlanRoutes puts both in the first route.
    /// </summary>
    const string Launcher = @"C:\Program Files\WindowsApps\OpenAI.Codex_1.0.0.0_x64__example\app\Codex.exe";
    const string Worker = @"C:\Program Files\WindowsApps\OpenAI.Codex_1.0.0.0_x64__example\app\resources\codex.exe";
    const string Telegram = @"C:\Program Files\Telegram Desktop\Telegram.exe";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// The profile as the window saves it and the engine reads it back: JSON, DPAPI secret, the
    /// per-program key in another casing.
    /// </summary>
    static Profile Saved(params string[] disabled)
    {
        // The secret is encrypted for the current Windows user and base64-encoded, so PlanRoutes
        // must decrypt it back to "custom-private".
        var secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("custom-private"), null, DataProtectionScope.CurrentUser));
        // The JSON round trip gives the test the same types the engine gets. Port "01080" and the
        // upper-cased Telegram key must both still resolve.
        return Json.Deserialize<Profile>(Json.Serialize(new Profile
        {
            Host = "default.example",
            Port = "01080",
            User = "main",
            Applications = new[] { Launcher, Telegram, Worker },
            DisabledApplications = disabled,
            AppProxies = new Dictionary<string, ProxySettings> { { Telegram.ToUpperInvariant(), new ProxySettings { Host = "telegram.example", Port = "1081", User = "tg", Secret = secret } } },
        }));
    }

    [Fact]
    public void PlanRoutesGroupsThePackageAndGivesOwnProxiesTheirRoute()
    {
        // The Codex route comes first, and the own-proxy route second.
        var routes = Engine.PlanRoutes(Saved(), "default-private");

        Assert.Equal(2, routes.Length);
        Assert.True(routes[0].Codex);
        Assert.Equal(new[] { Launcher, Worker }, routes[0].Applications);
        Assert.Equal("default.example", routes[0].Settings.Host);
        // The leading zero in "01080" is dropped.
        Assert.Equal("1080", routes[0].Settings.Port);
        Assert.Equal("default-private", routes[0].Password);
        Assert.False(routes[1].Codex);
        Assert.Equal(new[] { Telegram }, routes[1].Applications);
        Assert.Equal("telegram.example", routes[1].Settings.Host);
        Assert.Equal("custom-private", routes[1].Password);
    }

    [Fact]
    public void DisabledProgramsLoseTheirRouteButKeepTheirProxy()
    {
        // The disabled entry is upper-cased, so matching must ignore case.
        var profile = Saved(Telegram.ToUpperInvariant());
        var routes = Engine.PlanRoutes(profile, "default-private");

        Assert.True(routes.Single().Codex);
        Assert.Equal(2, routes[0].Applications.Length);
        // Disabling removes the route only; the stored own proxy stays.
        Assert.Single(profile.AppProxies);
        // With every program disabled there is nothing to route.
        Assert.Empty(Engine.PlanRoutes(Saved(Launcher, Telegram, Worker), "default-private"));
    }

    [Fact]
    public void BadMainOrOwnProxyFailsThePlan()
    {
        var badHost = Saved();
        // A host with a scheme prefix is rejected rather than stripped.
        badHost.Host = "socks5://default.example";
        Assert.Throws<InvalidOperationException>(() => Engine.PlanRoutes(badHost, "default-private"));
        var noPassword = Saved();
        // An own proxy whose Secret is empty makes the whole plan throw.
        noPassword.AppProxies.Single().Value.Secret = "";
        Assert.Throws<InvalidOperationException>(() => Engine.PlanRoutes(noPassword, "default-private"));
    }

    [Fact]
    public void ConfigurationListsEachRouteForTheEngine()
    {
        var profile = Saved();
        // Clearing the main user, with an empty password, must leave the credential keys out of
        // the Codex entry.
        profile.User = "";
        // JavaScriptSerializer turns JSON arrays into ArrayList and objects into
        // Dictionary<string, object>, hence the casts below.
        var proxies = (ArrayList)Json.Deserialize<Dictionary<string, object>>(Engine.Configuration(profile, ""))["proxies"];

        var codex = (Dictionary<string, object>)proxies[0];
        Assert.Equal(new object[] { Launcher, Worker }, ((ArrayList)codex["appNames"]).ToArray());
        // The endpoint is host and normalized port joined by a colon.
        Assert.Equal("default.example:1080", codex["socks5ProxyEndpoint"]);
        Assert.False(codex.ContainsKey("username") || codex.ContainsKey("password"));
        var own = (Dictionary<string, object>)proxies[1];
        Assert.Equal("telegram.example:1081", own["socks5ProxyEndpoint"]);
        Assert.Equal("tg", own["username"]);
        Assert.Equal("custom-private", own["password"]);
        // The own-proxy route must list both TCP and UDP.
        Assert.Equal(new object[] { "TCP", "UDP" }, ((ArrayList)own["supportedProtocols"]).ToArray());
    }

    [Fact]
    public void EngineArchiveHoldsTheEngineAndTheDriverInstaller()
    {
        using (var archive = new ZipArchive(typeof(Engine).Assembly.GetManifestResourceStream("Engine.zip")))
        {
            Assert.Contains(archive.Entries, entry => entry.FullName == "ProxiFyre.exe");
            // Exactly one .msi entry is allowed, matched by file name in any case.
            Assert.Single(archive.Entries, entry => entry.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));
        }
    }
}
