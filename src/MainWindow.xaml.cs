/*
 * Part of the main window that loads the saved appearance settings into the appearance controls,
 * shows only the inputs that apply to the chosen title and home modes, and saves edits back.
 * LoadAppearanceControls copies _data.Appearance into the controls and hooks looping and failure
 * handling onto the background music player. AppearanceInputChanged keeps input visibility in step
 * with the two mode selectors. SaveAppearanceClicked checks the input for the selected home mode,
 * commits a new settings record, reports the result and then awaits ApplyAppearanceAsync.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxmeTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// A single client shared by all instances of the window; a request that runs longer than eight
    /// seconds fails with a timeout rather than hanging.
    /// </summary>
    private static readonly HttpClient HomeTextHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".ico"];

    private ImageSource _defaultArtwork;
    private string _playingFile;
    private int _appearanceRevision;
    private bool _readingAppFeed;
    private Uri _releaseDownload;
    private AppFeatures _remoteFeatures;
    private BisectPlanner _bisectPlanner;
    private CancellationTokenSource _bisectCts;
    private TaskCompletionSource<(int, bool)> _bisectExit;
    private bool _loadingSkins;
    private bool _loadingCommunity;
    private bool _syncingDatapackPicker;
    private bool _syncingAccountMode;
    private bool _syncingModInstance;
    private string _roomCode;
    private DispatcherTimer _roomHeartbeat;
    private bool _loadingNews;
    private bool _offlineSkinGuide;
    private bool _syncingPackInstance;
    private bool _commentsLoaded;
    private bool _commentsLoading;
    private bool? _commentsOpen;
    private string _commentsNext;
    private CancellationTokenSource _commentSubmission;
    private int _prefetchedModsCount;
    private bool _prefetchedModsReady;
    private GameInstance _searchInstance;
    private int _searchTotal;
    private bool _syncingResourceInstance;
    /// <summary>
    /// Each entry pairs a page key with its full title and a one-character short label; there are
    /// thirteen pages.
    /// </summary>
    private static readonly (string Key, string Title, string Short)[] SidebarItems =
    [
        ("home", "主页", "主"), ("instances", "实例", "实"), ("versions", "版本", "版"), ("mods", "Mod 管理", "模"),
        ("packs", "资源包与光影", "包"), ("multiplayer", "多人联机", "联"), ("news", "官方动态", "讯"), ("worlds", "世界", "世"),
        ("skins", "皮肤库", "皮"), ("datapacks", "数据包", "数"), ("resources", "资源库", "库"), ("comments", "社区评论", "评"),
        ("settings", "设置", "设"),
    ];
    /// <summary>
    /// Both keys here also appear in SidebarItems.
    /// </summary>
    private static readonly string[] SidebarLocked = ["home", "settings"];
    private static readonly (string Key, string Title, string Subtitle)[] HomeCards =
    [
        ("update", "启动器更新", "有新版本时提示下载"),
        ("status", "当前实例与 Java", "所选实例、切换实例与 Java 状态"),
        ("recent", "最近游玩", "最近启动过的实例，可直接启动"),
        ("announcements", "公告", "启动器公告，有公告时显示"),
        ("recommended", "推荐服务器与整合包", "一键加入服务器、导入整合包"),
        ("community", "社区统计", "活跃玩家、联机房间与安装数"),
        ("account", "游戏账号", "离线、正版与外置登录，始终显示"),
    ];
    private bool _sidebarCollapsed;
    private const string SkinSiteLoginLabel = "通过 user 登录方境皮肤站";
    private CancellationTokenSource _skinSiteSignIn;
    private Uri _skinSiteAuthorization;
    private string _skinSiteUserCode;
    private WorldInfo _selectedWorld;
    private AppSecurity _remoteSecurity;
    private CollectionViewSource _instanceView;
    private string _pendingInstanceIcon;
    private bool _pendingIconClear;
    private Guid? _hiddenForGame;
    private readonly DispatcherTimer _progressTimer;
    private FileStream _dataLock;
    private CancellationTokenSource _operation;
    private GameProgress _progress;
    private bool _loadingCatalog;
    private bool _syncingSelection;
    private bool _closingAfterOperation;
    private readonly DispatcherTimer _playReminderTimer;
    private Guid? _playReminderInstanceId;
    private DateTime _playReminderStarted;
    private int _playReminderBaseMinutes;
    private int _playRemindersShown;
    private bool _playLimit80Shown;
    private bool _playLimit100Shown;
    private bool _sessionEnding;
    private bool _sessionEndingSubscribed;
    private Point _instanceDragStart;
    private GameInstance _instanceDragItem;

    /// <summary>
    /// Joins the launcher data root, an "appearance" folder and the given name, for example name
    /// "bg" gives Root\appearance\bg.
    /// </summary>
    private static string AppearanceFolder(string name)
    {
        return Path.Combine(LauncherData.Root, "appearance", name);
    }

    private void LoadAppearanceControls()
    {
        LauncherAppearance appearance = _data.Appearance;
        // Keeps the hero image the window has when this runs in _defaultArtwork.
        _defaultArtwork = HeroArtwork.ImageSource;
        AppearanceOverlay.IsChecked = appearance.Overlay;
        AppearanceMusic.IsChecked = appearance.Music;
        // Enum values are cast straight to and from SelectedIndex, so each enum value must equal
        // the position of its item in the matching combo box.
        AppearanceTitleMode.SelectedIndex = (int)appearance.TitleMode;
        AppearanceHomeMode.SelectedIndex = (int)appearance.HomeMode;
        AppearanceTitleText.Text = appearance.TitleText;
        AppearanceLocalHome.Text = appearance.LocalHome;
        AppearanceOnlineHome.Text = appearance.OnlineHome;
        // Looping the music: when a track ends, it is rewound to zero and played again.
        _backgroundMusic.MediaEnded += (_, _) =>
        {
            _backgroundMusic.Position = TimeSpan.Zero;
            _backgroundMusic.Play();
        };
        // On a playback failure the current file is forgotten, and the message is shown only when
        // no operation is busy and the window lifetime has not been cancelled.
        _backgroundMusic.MediaFailed += (_, _) =>
        {
            _playingFile = null;
            if (!Busy && !_lifetime.IsCancellationRequested)
            {
                Status("当前背景音乐无法播放。", true);
            }
        };
    }

    /// <summary>
    /// This handler can run while the XAML is still loading, when fields for controls declared
    /// later are still null, so it returns until the local picker exists.
    /// </summary>
    private void AppearanceInputChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (AppearanceLocalPicker == null)
        {
            return;
        }
        // Each input is visible only for its own mode; for example, choosing the Online home mode
        // shows the online address box and collapses the local picker.
        AppearanceTitleText.Visibility = (LauncherTitleMode)AppearanceTitleMode.SelectedIndex == LauncherTitleMode.Text ? Visibility.Visible : Visibility.Collapsed;
        AppearanceTitleFolder.Visibility = (LauncherTitleMode)AppearanceTitleMode.SelectedIndex == LauncherTitleMode.Folder ? Visibility.Visible : Visibility.Collapsed;
        AppearanceLocalPicker.Visibility = (LauncherHomeMode)AppearanceHomeMode.SelectedIndex == LauncherHomeMode.Local ? Visibility.Visible : Visibility.Collapsed;
        if (AppearanceOnlineHome != null)
        {
            AppearanceOnlineHome.Visibility = (LauncherHomeMode)AppearanceHomeMode.SelectedIndex == LauncherHomeMode.Online ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private async void SaveAppearanceClicked(object sender, RoutedEventArgs e)
    {
        LauncherHomeMode homeMode = (LauncherHomeMode)AppearanceHomeMode.SelectedIndex;
        string localHome = AppearanceLocalHome.Text.Trim();
        string onlineHome = AppearanceOnlineHome.Text.Trim();
        // Only the field for the selected mode is validated; the other field is still saved as
        // typed, after trimming, even if it is empty.
        if (homeMode == LauncherHomeMode.Local && !File.Exists(localHome))
        {
            Status("请选择有效的本地主页文件。", true);
            return;
        }
        if (homeMode == LauncherHomeMode.Online && !ValidHomeAddress(onlineHome))
        {
            Status("请输入有效的 HTTPS 主页地址。", true);
            return;
        }
        // The with expression copies _data and replaces only Appearance. If Commit returns false,
        // the method stops, with no success message and no call to apply.
        if (!Commit(_data with
        {
            Appearance = new LauncherAppearance
            {
                Overlay = AppearanceOverlay.IsChecked.GetValueOrDefault(),
                Music = AppearanceMusic.IsChecked.GetValueOrDefault(),
                TitleMode = (LauncherTitleMode)AppearanceTitleMode.SelectedIndex,
                TitleText = AppearanceTitleText.Text.Trim(),
                HomeMode = homeMode,
                LocalHome = localHome,
                OnlineHome = onlineHome
            }
        }))
        {
            return;
        }
        Status("个性化设置已保存。", false);
        // The success message is shown first, and then the saved settings are applied to the
        // window.
        await ApplyAppearanceAsync();
    }
}
