using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace WelteRel
{
    /// <summary>
    /// Both properties stay null until assigned, so readers must allow for that.
    /// </summary>
    public sealed class BrowserSiteConfig
    {
        public string PairingSecret { get; set; }
        public string[] Domains { get; set; }
    }
}
