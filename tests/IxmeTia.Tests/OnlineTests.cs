/*
 * Feeds literal JSON replies through JsonHttp.ReadAsync, the reader the pages use, and checks the
 * records they become, including the defaults for omitted fields and the exception raised for
 * non-JSON bodies. Cloud sync is tested as a round trip: Capture and Serialize on one
 * LauncherData, then the payload is carried inside a snapshot reply, then Parse and Apply put it
 * onto another LauncherData, which must keep that device's own fields. The guardian test works on
 * files under LauncherData.Root and deletes them first, so its play-time counts start at zero.
 */
using System.Text.Json;

namespace IxmeTia.Tests;

// The backend's replies as the pages read them, cloud sync, guardian.
public class OnlineTests
{
    /// <summary>
    /// Wraps the text in StringContent so every test goes through the same parsing path as a real
    /// HTTP reply; nothing here is cancelled, so the token is default.
    /// </summary>
    static Task<T?> Reply<T>(string json) => JsonHttp.ReadAsync<T>(new StringContent(json), default);

    [Fact]
    public async Task HomeFeedGivesAnnouncementsUpdateCatalogStatsAndSkins()
    {
        var feed = (await Reply<AppFeedResult>("""
            {"announcements":[{"id":"a1","title":"维护","body":"今晚维护","updatedAt":"2024-05-01T08:00:00Z","pinned":true}],
             "update":{"version":"1.2.0","notes":"修复","downloadUrl":"https://example.com/s.exe"},
             "features":{"crashTelemetry":false},
             "catalog":{"servers":[{"name":"生存服","address":"mc.example.com:25565"}],
                        "modpacks":[{"name":"轻量包","mcVersion":"1.20.1","downloadUrl":"https://example.com/p.mrpack"}]}}
            """))!;
        Assert.True(feed.Announcements[0].Pinned);
        Assert.Equal("1.2.0", feed.Update!.Version);
        // Switches the backend leaves out stay on.
        Assert.Equal(new AppFeatures(CrashTelemetry: false), feed.Features);
        Assert.Equal("mc.example.com:25565", feed.Catalog!.Servers[0].Address);
        // A modpack without a description reads as an empty string rather than null.
        Assert.Equal("", feed.Catalog.Modpacks[0].Description);

        var stats = await Reply<AppCommunityStats>("""{"activeWeek":12,"rooms":2}""");
        Assert.Equal(new AppCommunityStats(ActiveWeek: 12, Rooms: 2), stats);
        // A leading byte-order mark is accepted.
        var skins = await Reply<AppSkinRoster>("\uFEFF" + """{"skins":[{"name":"史蒂夫","url":"https://example.com/s.png"}]}""");
        Assert.Equal("https://example.com/s.png", skins!.Skins[0].Url);

        // An HTML error page is not JSON: callers get InvalidDataException, not JsonException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Reply<AppFeedResult>("<html>502</html>"));
        // An empty body yields null rather than an exception.
        Assert.Null(await Reply<AppFeedResult>(""));
    }

    [Fact]
    public async Task NewsEntriesShowMetaAndOnlyHttpsLinks()
    {
        var items = (await Reply<AppNewsRoster>("""
            {"items":[{"id":"n1","title":"新版本","body":"正文","translated":true,"category":"更新",
                       "link":"https://example.com/n1","imageUrl":"https://example.com/n1.png","publishedAt":"2024-05-01T12:00:00+08:00"},
                      {"id":"n2","title":"旧闻","body":"正文","link":"http://example.com/n2","imageUrl":"ftp://x/y.png"}]}
            """))!.Items.Select(item => new NewsEntry(item)).ToArray();
        // Meta joins category, the publish date in local time as yyyy-MM-dd, and a translation
        // marker with " · "; 12:00 at +08:00 is 04:00 UTC, so in a zone such as UTC-5 the date
        // shown is the day before.
        Assert.Equal("更新 · " + new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.FromHours(8)).ToLocalTime().ToString("yyyy-MM-dd") + " · 机器翻译", items[0].Meta);
        Assert.True(items[0].HasLink);
        // The second entry has no category, date or translation flag, so its Meta is empty, and
        // its http link is not offered.
        Assert.Equal("", items[1].Meta);
        Assert.False(items[1].HasLink);
    }

    [Fact]
    public async Task RoomsListAndJoinVerdictReadAsThePageUsesThem()
    {
        var rooms = (await Reply<AppRoster>("""
            {"rooms":[{"code":"AB12CD","name":"Steve 的房间","version":"1.20.1","loader":"fabric","modCount":3,"address":"10.0.0.2:25565"},
                      {"code":"EF34GH","name":"空房间","version":"1.21","loader":"vanilla"}]}
            """))!.Rooms;
        Assert.Equal(3, rooms[0].ModCount);
        // A room without an address reads as an empty string.
        Assert.Equal("", rooms[1].Address);

        var verdict = (await Reply<AppJoinResult>("""
            {"compatible":false,"version":{"room":"1.20.1","client":"1.20.4"},"loader":{"room":"fabric","client":"fabric"},
             "missing":["sodium"],"extra":[],"different":["lithium"],"room":{"code":"AB12CD","name":"Steve 的房间","version":"1.20.1","loader":"fabric"}}
            """))!;
        Assert.False(verdict.Compatible);
        // Each side of the verdict pairs the room's value with the client's.
        Assert.Equal(new AppRoomSide("1.20.1", "1.20.4"), verdict.Version);
        Assert.Equal(["sodium"], verdict.Missing);
        Assert.Equal("AB12CD", verdict.Room!.Code);
    }

    [Fact]
    public async Task CommentsPageCarriesCursorOpenStateAndMessages()
    {
        var page = (await Reply<AppCommentPage>("""
            {"items":[{"id":"c1","author":"Alex","body":"你好","createdAt":"2024-05-01T08:00:00Z"},
                      {"id":"c2","author":" ","body":"求助","createdAt":"2024-05-01T09:00:00Z","pending":true}],
             "next":"cursor-2","open":false}
            """))!;
        Assert.Equal("cursor-2", page.Next);
        Assert.False(page.Open);
        // An author that is present is shown as given, and an item that is not pending has empty
        // state text.
        Assert.Equal(("Alex", ""), (page.Items[0].AuthorText, page.Items[0].StateText));
        // A blank author, here a single space, gets the anonymous label, and pending gets the
        // review label.
        Assert.Equal(("匿名玩家", "审核中"), (page.Items[1].AuthorText, page.Items[1].StateText));

        // The last page has no cursor, and posting is open unless the backend says otherwise.
        var last = (await Reply<AppCommentPage>("""{"items":[]}"""))!;
        Assert.Null(last.Next);
        Assert.True(last.Open);
    }

    [Fact]
    public async Task CloudSyncCarriesSettingsAcrossDevicesAndLeavesTheRestAlone()
    {
        var here = new LauncherData
        {
            DownloadSource = DownloadSource.Mirror, WorldBackupRetention = 7, SafetySnapshotKeep = 10, ErrorReporting = "never",
            SidebarOrder = ["news", "home"], SidebarHidden = ["comments"], HomeLayout = ["feed"],
            Appearance = new() { Music = true, TitleText = "我的启动器" }, Launch = new() { OfflineName = "Steve", MemoryMb = 6144 },
        };
        // The captured settings as JSON text, placed unquoted into the reply below so that it
        // arrives as an object.
        string payload = CloudSync.Serialize(CloudSync.Capture(here));
        // The backend hands the stored payload back as a nested object; FetchAsync returns its raw text.
        var snapshot = (await Reply<AppSyncSnapshot>($$"""{"id":"v1","label":"同步","at":"2024-05-01T08:00:00Z","payload":{{payload}}}"""))!;
        // The list reply is parsed only to show that it reads, with latest pointing at v1; the
        // restore uses the snapshot.
        var list = (await Reply<AppSyncList>("""{"versions":[{"id":"v1","label":"同步","at":"2024-05-01T08:00:00Z","bytes":1536}],"latest":{"id":"v1","label":"同步","at":"2024-05-01T08:00:00Z"}}"""))!;
        Assert.Equal("v1", list.Latest!.Id);

        // This device's Java path and installation id must survive the restore.
        var there = new LauncherData { JavaPath = "java", InstallationId = "other" };
        var restored = CloudSync.Apply(there, CloudSync.Parse(snapshot.Payload.GetRawText())!);
        Assert.Equal((DownloadSource.Mirror, 7, 10, "never"),
            (restored.DownloadSource, restored.WorldBackupRetention, restored.SafetySnapshotKeep, restored.ErrorReporting));
        Assert.Equal(here.Appearance, restored.Appearance);
        Assert.Equal(here.Launch, restored.Launch);
        Assert.Equal(["news", "home"], restored.SidebarOrder);
        Assert.Equal(["comments"], restored.SidebarHidden);
        Assert.Equal(("java", "other"), (restored.JavaPath, restored.InstallationId));
        // Malformed payload text parses to null.
        Assert.Null(CloudSync.Parse("{ broken"));
    }

    [Fact]
    public void CloudSyncKeepsCurrentValuesWhereThePayloadIsBadAndClampsCounts()
    {
        var current = new LauncherData { SidebarOrder = ["home"], SidebarHidden = ["news"], Appearance = new() { Music = true } };
        // Every field here is wrong or out of range: a string for a boolean, an unknown source
        // name, retention 99, keep 7, an empty reporting mode and empty lists.
        var applied = CloudSync.Apply(current, CloudSync.Parse("""
            {"appearance":{"music":"loud"},"downloadSource":"nowhere","worldBackupRetention":99,"safetySnapshotKeep":7,
             "errorReporting":"","sidebarOrder":[],"sidebarHidden":[]}
            """)!);
        // The bad music value keeps the current true instead of failing the whole payload.
        Assert.True(applied.Appearance.Music);
        Assert.Equal(DownloadSource.Auto, applied.DownloadSource);
        // Retention 99 is clamped to 20 and a keep of 7 to 5; the empty reporting mode ends as
        // ask.
        Assert.Equal((20, 5, "ask"), (applied.WorldBackupRetention, applied.SafetySnapshotKeep, applied.ErrorReporting));
        // An empty order is ignored; an empty hidden list shows every entry.
        Assert.Equal(["home"], applied.SidebarOrder);
        Assert.Empty(applied.SidebarHidden);
        // A keep of 1 is raised to 3, so the kept count is clamped at both ends.
        Assert.Equal(3, CloudSync.Apply(current, new SyncPayload { SafetySnapshotKeep = 1 }).SafetySnapshotKeep);
        // Codes are CV- followed by 16 characters from uppercase letters and digits, leaving out
        // I, O, 0 and 1.
        Assert.Matches("^CV-[A-HJ-NP-Z2-9]{16}$", CloudSync.CreateCode());
    }

    [Fact]
    public void GuardianChecksPinLimitsPlayTimeAndHidesPages()
    {
        // Settings and usage files sit under LauncherData.Root; deleting both makes Load and
        // today's play time start fresh.
        string settingsFile = Path.Combine(LauncherData.Root, "guardian.json");
        File.Delete(settingsFile);
        File.Delete(Path.Combine(LauncherData.Root, "guardian-usage.json"));
        // Without settings (and without the DPAPI anchor) the mode is off, lobby and comments hidden once on.
        var fresh = GuardianControls.Load();
        Assert.Equal((false, true, false, true, false),
            (fresh.Enabled, fresh.HideMultiplayer, fresh.HideSkins, fresh.HideComments, fresh.HasPin));

        var (salt, hash) = GuardianControls.CreatePin("2468");
        // 60 is the daily limit that DescribeToday reports below; the last two fields take the
        // salt and hash from CreatePin.
        var settings = new GuardianSettings(true, 60, 30, HideMultiplayer: false, HideSkins: true, HideComments: true, salt, hash);
        File.WriteAllText(settingsFile, JsonSerializer.Serialize(settings));
        // Reloading from the written file shows that the PIN survives serialisation.
        settings = GuardianControls.Load();
        Assert.True(GuardianControls.VerifyPin(settings, "2468"));
        Assert.False(GuardianControls.VerifyPin(settings, "2469"));
        Assert.False(GuardianControls.VerifyPin(settings, ""));
        // A salt that is not base64 makes verification fail rather than throw.
        Assert.False(GuardianControls.VerifyPin(settings with { PinSalt = "not base64!" }, "2468"));
        Assert.Contains("联机大厅 显示，皮肤库 隐藏，留言区 隐藏", GuardianControls.Describe(settings));

        // RecordSession adds minutes to today's total: 25 played leaves 35 of 60.
        GuardianControls.RecordSession(25);
        Assert.True(GuardianControls.CanLaunch(settings, out int played));
        Assert.Equal((25, 35), (played, GuardianControls.RemainingMinutes(settings, played)));
        // Another 35 reaches the limit exactly, so launch is refused and 0 minutes remain.
        GuardianControls.RecordSession(35);
        Assert.False(GuardianControls.CanLaunch(settings, out played));
        Assert.Equal((60, 0), (played, GuardianControls.RemainingMinutes(settings, played)));
        // With the mode disabled, the limit is not enforced.
        Assert.True(GuardianControls.CanLaunch(settings with { Enabled = false }, out _));
        Assert.Contains("今日已玩 60 分钟 / 上限 60 分钟", GuardianControls.DescribeToday(settings));
        // ResetToday sets today's total back to 0.
        GuardianControls.ResetToday();
        Assert.True(GuardianControls.CanLaunch(settings, out played));
        Assert.Equal(0, played);
    }
}
