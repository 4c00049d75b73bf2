/*
 * Loads the XAML windows embedded in the assembly and checks that each root is a plain Window
 * without x:Class. It also checks that every name the code looks up occurs exactly once, with the
 * element type it is cast to. A second test checks the program checkbox's binding and that the art
 * files are embedded and not empty.
 */
using System.Linq;
using System.Xml.Linq;
using WelteRel;
using Xunit;

public class ResourceTests
{
    /// <summary>
    /// The XAML language namespace, which holds the Name and Class attributes.
    /// </summary>
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// Each name that Dashboard looks up, with the element type it casts the result to.
    /// </summary>
    [Theory]
    [InlineData("Main.xaml", "Image BrandMark StackPanel ProxyPanel TextBox ProxyHost TextBox ProxyPort TextBox ProxyUser PasswordBox ProxyPassword " +
        "Button TestProxy Button TestCodex Grid AppsPanel ListBox Applications StackPanel EmptyList TextBlock AppCount Button AddApp Button EditAppProxy " +
        "Button RemoveApp Button Toggle Button BrowserSites Button MeasureSpeed Button InstallDriver TextBlock Status Ellipse StatusDot Ellipse RouteNode " +
        "Path RouteLine TextBlock Notice TextBlock LatencyValue TextBlock DownloadValue TextBlock UploadValue TextBlock SpeedNotice")]
    [InlineData("AppProxy.xaml", "TextBlock AppName TextBlock AppPath RadioButton UseDefault RadioButton UseCustom StackPanel CustomFields TextBox CustomHost " +
        "TextBox CustomPort TextBox CustomUser PasswordBox CustomPassword TextBlock Error Button SaveProxy")]
    [InlineData("BrowserSites.xaml", "CheckBox Enabled TextBlock Status TextBlock Error Button Copy Button Folder Button Save")]
    public void WindowsHoldTheNamedControls(string resource, string controls)
    {
        XDocument xaml;
        using (var stream = typeof(Engine).Assembly.GetManifestResourceStream(resource)) xaml = XDocument.Load(stream);
        Assert.Equal("Window", xaml.Root.Name.LocalName);
        // A root x:Class needs markup compilation, so markup loaded from a resource must not have
        // one.
        Assert.Null(xaml.Root.Attribute(X + "Class"));
        // The string alternates element type and name, as in "Image BrandMark", so an odd word
        // count would fail on the index below.
        var pairs = controls.Split(' ');
        // Single throws when a name is missing or repeated, so either case fails the theory.
        for (var i = 0; i < pairs.Length; i += 2)
            Assert.Equal(pairs[i], xaml.Descendants().Single(element => (string)element.Attribute(X + "Name") == pairs[i + 1]).Name.LocalName);
    }

    [Fact]
    public void ProgramCheckboxFollowsIncludedAndArtIsEmbedded()
    {
        var xaml = XDocument.Load(typeof(Engine).Assembly.GetManifestResourceStream("Main.xaml"));
        // Main.xaml must hold exactly one CheckBox, the one in the program list.
        var checkbox = xaml.Descendants().Single(element => element.Name.LocalName == "CheckBox");
        // OneWay means ticking the box never writes Included back.
        Assert.Equal("{Binding Included, Mode=OneWay}", (string)checkbox.Attribute("IsChecked"));
        foreach (var art in new[] { "LS.ico", "LS-Shield.png" })
            Assert.True(typeof(Engine).Assembly.GetManifestResourceStream(art).Length > 0);
    }
}
