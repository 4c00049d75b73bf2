namespace WelteRel;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// Manages program allow rules in the local Windows Firewall policy for the
// routing engine executable. Rule names start with the WELTEREL DESCTOP routing
// prefix, and the rules are grouped under WELTEREL DESCTOP.
internal static class RoutingFirewall
{
    const string Prefix = "WELTEREL DESCTOP routing ";
    const string GroupName = "WELTEREL DESCTOP";

    static object Activate(string progId)
    {
        // throwOnError makes an unregistered ProgID throw instead of returning null.
        return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true))!;
    }

    // Creates the rules for one engine exe copy; returns the created rule names.
    public static List<string> AllowEngine(string executable)
    {
        var created = new List<string>();
        var policy = Activate("HNetCfg.FwPolicy2");
        try
        {
            foreach (var protocol in new[] { 6, 17 }) // TCP and UDP
            {
                var rule = Activate("HNetCfg.FWRule");
                try
                {
                    // A fresh GUID in "N" form makes each rule name unique, so removal by name
                    // touches only this rule.
                    var name = Prefix + Guid.NewGuid().ToString("N");
                    dynamic r = rule;
                    r.Name = name;
                    r.Grouping = GroupName;
                    r.ApplicationName = executable;
                    r.Protocol = protocol;
                    r.Direction = 1; // inbound
                    r.Action = 1; // allow
                    r.Profiles = 7; // domain, private, public
                    r.EdgeTraversal = false;
                    r.Enabled = true;
                    ((dynamic)policy).Rules.Add(rule);
                    created.Add(name);
                }
                finally
                {
                    Marshal.FinalReleaseComObject(rule);
                }
            }

            return created;
        }
        catch
        {
            // Undoes any rule already added, so a failed setup leaves no half pair behind; Remove
            // swallows COM errors, so the original exception is the one rethrown.
            Remove(created);
            throw;
        }
        finally
        {
            Marshal.FinalReleaseComObject(policy);
        }
    }

    // Removes rules by their exact names.
    public static void Remove(IEnumerable<string>? names)
    {
        // A null list is a no-op.
        if (names == null)
        {
            return;
        }

        object? policy = null;
        try
        {
            policy = Activate("HNetCfg.FwPolicy2");
            foreach (var name in names)
            {
                try
                {
                    ((dynamic)policy).Rules.Remove(name);
                }
                catch (COMException)
                {
                    // Already absent.
                }
            }
        }
        catch (COMException)
        {
            // Local firewall store unavailable.
        }
        finally
        {
            if (policy != null)
            {
                Marshal.FinalReleaseComObject(policy);
            }
        }
    }

    // Removes rules under the routing prefix and group whose program is an
    // engine copy in a session folder directly below the runtime root.
    public static void RemoveAbandoned(string runtimeRoot)
    {
        var stale = new List<string>();
        // Unlike Remove, a COM failure here reaches the caller.
        var policy = Activate("HNetCfg.FwPolicy2");
        try
        {
            foreach (var rule in (System.Collections.IEnumerable)((dynamic)policy).Rules)
            {
                try
                {
                    string name = ((dynamic)rule).Name;
                    string application = ((dynamic)rule).ApplicationName;
                    if (name == null || application == null || !name.StartsWith(Prefix, StringComparison.Ordinal) || ((dynamic)rule).Grouping != GroupName)
                    {
                        continue;
                    }

                    var sessionDir = Path.GetDirectoryName(application); // .../session-<id>
                    // For C:\rt\session-42\ProxiFyre.exe, sessionDir is C:\rt\session-42 and its
                    // parent is C:\rt, so runtimeRoot must be given in that form, without a
                    // trailing separator.
                    if (!string.Equals(Path.GetDirectoryName(sessionDir), runtimeRoot, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(sessionDir).StartsWith("session-", StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(application), "ProxiFyre.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    stale.Add(name);
                }
                finally
                {
                    // Runs on continue as well, so every enumerated rule is released.
                    Marshal.FinalReleaseComObject(rule);
                }
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(policy);
        }

        // Removal runs only after the enumeration has ended and its policy object is released, so
        // the Rules collection is never changed while it is being walked.
        Remove(stale);
    }
}
