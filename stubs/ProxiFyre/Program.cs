// Stand-in for ProxiFyre, which with the Windows Packet Filter driver sends the listed programs'
// traffic to SOCKS5 proxies. This one routes nothing: it reads app-config.json beside itself,
// prints each proxy entry, and runs until it is ended, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

static class Program
{
    static int Main()
    {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-config.json");
        if (!File.Exists(file)) { Console.Error.WriteLine("app-config.json is missing."); return 1; }
        var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        object proxies;
        if (config == null || !config.TryGetValue("proxies", out proxies) || !(proxies is ArrayList) || ((ArrayList)proxies).Count == 0)
        {
            Console.Error.WriteLine("app-config.json lists no proxy.");
            return 1;
        }
        foreach (Dictionary<string, object> proxy in (ArrayList)proxies)
            Console.WriteLine(proxy["socks5ProxyEndpoint"] + ": " + ((ArrayList)proxy["appNames"]).Count + " program(s)");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
