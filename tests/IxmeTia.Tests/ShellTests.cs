/*
 * Checks that a saved launcher layout reads back intact, that LayoutOrder.Resolve merges a saved
 * sidebar order with the full entry list, that onboarding steps expose a button only when they
 * have an action, and that HomePageText reduces HTML to plain text.
 */
namespace IxmeTia.Tests;

// The layout and appearance settings as the settings page saves and the shell applies them.
public class ShellTests
{
    /// <summary>
    /// The full sidebar in default order; Resolve uses it both as the set of valid keys and as the
    /// order for anything the saved list omits.
    /// </summary>
    static readonly string[] Sidebar = ["home", "instances", "versions", "mods", "settings"];

    [Fact]
    public void SavedLayoutComesBackInItsOrder()
    {
        string path = Path.Combine(TestData.NewFolder(), "launcher.json");
        LauncherData.Write(path, new LauncherData
        {
            SidebarMode = "collapsed", SidebarOrder = ["settings", "mods"], SidebarHidden = ["versions"],
            Appearance = new LauncherAppearance { HomeMode = LauncherHomeMode.Online, OnlineHome = "https://home.example/" }
        });
        var data = LauncherData.Read<LauncherData>(path)!;
        Assert.Equal(("collapsed", LauncherHomeMode.Online), (data.SidebarMode, data.Appearance.HomeMode));
        // Saved keys come first in their saved order, then the remaining defaults in Sidebar
        // order; versions still appears because hiding is kept apart from ordering.
        Assert.Equal(["settings", "mods", "home", "instances", "versions"], LayoutOrder.Resolve(data.SidebarOrder, Sidebar));
        Assert.Equal(Sidebar, LayoutOrder.Resolve([], Sidebar));
    }

    [Fact]
    public void LayoutDropsUnknownAndRepeatedKeys()
    {
        // A layout saved by another version may name entries this one lacks, or repeat one.
        Assert.Equal(["mods", "home", "instances", "versions", "settings"],
            LayoutOrder.Resolve(["gone", "mods", "home", "mods"], Sidebar));
    }

    [Fact]
    public void FinishedOnboardingStepShowsNoButton()
    {
        // A finished step carries Complete and an empty label.
        Assert.False(new OnboardingTask("启动一次游戏", "", true, "", OnboardingAction.Complete).HasAction);
        Assert.True(new OnboardingTask("启动一次游戏", "", false, "启动游戏", OnboardingAction.Launch).HasAction);
    }

    [Fact]
    public void HomePageShowsTheTextOfTheHtml()
    {
        string html = "<html><head><title>t</title><style>p{color:red}</style></head><body>" +
            "<h1>欢迎</h1><!-- note --><p>A &amp; B<br>C   D</p><script>alert(1)</script>" +
            "<ul><li>一</li><li>二</li></ul>\n\n\n<p>完</p></body></html>";
        // Title, style, script and comments are dropped, entities decoded, spaces collapsed, list
        // items bulleted and blank runs cut to one empty line.
        Assert.Equal("欢迎\nA & B\nC D\n\n• 一\n• 二\n\n完", HomePageText.FromHtml(html));
        Assert.Equal("", HomePageText.FromHtml("<div>  </div>"));
        // Overlong text is cut and ends with an ellipsis.
        Assert.EndsWith("…", HomePageText.FromHtml(new string('x', 9000)));
    }
}
