using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Version;
using Microsoft.Web.WebView2.Core;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using WinButton = System.Windows.Controls.Button;

namespace IxmeTia
{
    public partial class MainWindow
    {
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            ((IxmeTia.MainWindow)(target)).Loaded += new System.Windows.RoutedEventHandler(this.WindowLoaded);

            ((IxmeTia.MainWindow)(target)).Closing += new System.ComponentModel.CancelEventHandler(this.WindowClosing);

            return;
            case 2:
            this.LauncherBrand = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 3:
            this.LauncherTitleMark = ((System.Windows.Controls.Image)(target));
            return;
            case 4:
            this.LauncherTitlePrimary = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 5:
            this.LauncherTitleEnglish = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 6:
            this.LauncherTitleImage = ((System.Windows.Controls.Image)(target));
            return;
            case 7:
            
            #line 708 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MinimizeClicked);
            
            #line default
            #line hidden
            return;
            case 8:
            
            #line 709 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MaximizeClicked);
            
            #line default
            #line hidden
            return;
            case 9:
            
            #line 710 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseClicked);
            
            #line default
            #line hidden
            return;
            case 10:
            this.SidebarColumn = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 11:
            this.SidebarDock = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 12:
            this.SidebarToggleButton = ((System.Windows.Controls.Button)(target));
            
            #line 754 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SidebarToggleClicked);
            
            #line default
            #line hidden
            return;
            case 13:
            this.SidebarToggleLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 14:
            this.RailAccountCard = ((System.Windows.Controls.Border)(target));
            return;
            case 15:
            this.RailAccountButton = ((System.Windows.Controls.Button)(target));
            
            #line 882 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SettingsClicked);
            
            #line default
            #line hidden
            return;
            case 16:
            this.RailAccountIconColumn = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 17:
            this.RailAccountTextColumn = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 18:
            this.RailAccountText = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 19:
            this.RailAccount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 20:
            this.RailPlayerId = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 21:
            this.SidebarScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 22:
            this.NavGameGroup = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 23:
            this.NavGroupGame = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 24:
            this.HomeNav = ((System.Windows.Controls.Button)(target));
            
            #line 949 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.HomeClicked);
            
            #line default
            #line hidden
            return;
            case 25:
            this.InstancesNav = ((System.Windows.Controls.Button)(target));
            
            #line 950 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.InstancesClicked);
            
            #line default
            #line hidden
            return;
            case 26:
            this.VersionsNav = ((System.Windows.Controls.Button)(target));
            
            #line 951 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.VersionsClicked);
            
            #line default
            #line hidden
            return;
            case 27:
            this.NavDividerContent = ((System.Windows.Controls.Border)(target));
            return;
            case 28:
            this.NavContentGroup = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 29:
            this.NavGroupContent = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 30:
            this.ModsNav = ((System.Windows.Controls.Button)(target));
            
            #line 999 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ModsClicked);
            
            #line default
            #line hidden
            return;
            case 31:
            this.PacksNav = ((System.Windows.Controls.Button)(target));
            
            #line 1002 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.PacksClicked);
            
            #line default
            #line hidden
            return;
            case 32:
            this.MultiplayerNav = ((System.Windows.Controls.Button)(target));
            
            #line 1005 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MultiplayerClicked);
            
            #line default
            #line hidden
            return;
            case 33:
            this.NewsNav = ((System.Windows.Controls.Button)(target));
            
            #line 1025 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.NewsClicked);
            
            #line default
            #line hidden
            return;
            case 34:
            this.WorldsNav = ((System.Windows.Controls.Button)(target));
            
            #line 1027 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.WorldsClicked);
            
            #line default
            #line hidden
            return;
            case 35:
            this.SkinsNav = ((System.Windows.Controls.Button)(target));
            
            #line 1028 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SkinsClicked);
            
            #line default
            #line hidden
            return;
            case 36:
            this.DatapacksNav = ((System.Windows.Controls.Button)(target));
            
            #line 1029 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.DatapacksClicked);
            
            #line default
            #line hidden
            return;
            case 37:
            this.ResourcesNav = ((System.Windows.Controls.Button)(target));
            
            #line 1031 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ResourcesClicked);
            
            #line default
            #line hidden
            return;
            case 38:
            this.NavDividerSystem = ((System.Windows.Controls.Border)(target));
            return;
            case 39:
            this.NavSystemGroup = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 40:
            this.NavGroupSystem = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 41:
            this.CommentsNav = ((System.Windows.Controls.Button)(target));
            
            #line 1074 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CommentsClicked);
            
            #line default
            #line hidden
            return;
            case 42:
            this.SettingsNav = ((System.Windows.Controls.Button)(target));
            
            #line 1076 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SettingsClicked);
            
            #line default
            #line hidden
            return;
            case 43:
            this.PageScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 44:
            this.HomePage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 45:
            this.CatalogBadge = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 46:
            this.AppUpdateCard = ((System.Windows.Controls.Border)(target));
            return;
            case 47:
            
            #line 1096 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenReleaseClicked);
            
            #line default
            #line hidden
            return;
            case 48:
            this.UpdateTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 49:
            this.UpdateNotes = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 50:
            this.PersonalHomeCard = ((System.Windows.Controls.Border)(target));
            return;
            case 51:
            this.PersonalHomeText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 52:
            this.AlternateHomeActions = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 53:
            this.AlternateHomeLaunch = ((System.Windows.Controls.Button)(target));
            
            #line 1112 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.HomeActionClicked);
            
            #line default
            #line hidden
            return;
            case 54:
            
            #line 1117 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.VersionsClicked);
            
            #line default
            #line hidden
            return;
            case 55:
            this.HomeHero = ((System.Windows.Controls.Border)(target));
            return;
            case 56:
            this.HeroArtwork = ((System.Windows.Media.ImageBrush)(target));
            return;
            case 57:
            this.HeroOverlay = ((System.Windows.Media.GradientStop)(target));
            return;
            case 58:
            this.HeroDetail = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 59:
            this.HomeAction = ((System.Windows.Controls.Button)(target));
            
            #line 1133 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.HomeActionClicked);
            
            #line default
            #line hidden
            return;
            case 60:
            this.HomeActionLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 61:
            
            #line 1138 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.VersionsClicked);
            
            #line default
            #line hidden
            return;
            case 62:
            this.HomeStatusCards = ((System.Windows.Controls.Grid)(target));
            return;
            case 63:
            this.HomeInstance = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 64:
            this.HomeInstanceDetail = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 65:
            this.HomeVersionSelect = ((System.Windows.Controls.ComboBox)(target));
            
            #line 1154 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.InstanceSelected);
            
            #line default
            #line hidden
            return;
            case 66:
            
            #line 1157 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ChooseVersionClicked);
            
            #line default
            #line hidden
            return;
            case 67:
            this.HomeJava = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 68:
            
            #line 1161 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SettingsClicked);
            
            #line default
            #line hidden
            return;
            case 69:
            this.RecentPlayRow = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 70:
            this.RecentInstancesList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 72:
            this.AppAnnouncementsCard = ((System.Windows.Controls.Border)(target));
            return;
            case 73:
            this.RefreshAnnouncementsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1197 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshAnnouncementsClicked);
            
            #line default
            #line hidden
            return;
            case 74:
            this.AppAnnouncements = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 75:
            this.RecommendedCard = ((System.Windows.Controls.Border)(target));
            return;
            case 76:
            this.RecommendedServersList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 78:
            this.RecommendedServersEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 79:
            this.RecommendedModpacksList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 82:
            this.RecommendedModpacksEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 83:
            this.CommunityStatsCard = ((System.Windows.Controls.Border)(target));
            return;
            case 84:
            this.CommunityStatsText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 85:
            this.HomeAccountCard = ((System.Windows.Controls.Border)(target));
            return;
            case 86:
            this.HomeAccount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 87:
            this.HomeOfflineMode = ((System.Windows.Controls.RadioButton)(target));
            
            #line 1294 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.AccountModeChanged);
            
            #line default
            #line hidden
            return;
            case 88:
            this.HomeMicrosoftMode = ((System.Windows.Controls.RadioButton)(target));
            
            #line 1296 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.AccountModeChanged);
            
            #line default
            #line hidden
            return;
            case 89:
            this.HomeDemoMode = ((System.Windows.Controls.RadioButton)(target));
            
            #line 1298 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.AccountModeChanged);
            
            #line default
            #line hidden
            return;
            case 90:
            this.LoginDiagnosisButton = ((System.Windows.Controls.Button)(target));
            
            #line 1305 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.LoginDiagnosisClicked);
            
            #line default
            #line hidden
            return;
            case 91:
            this.HomeAccountExpander = ((System.Windows.Controls.Expander)(target));
            return;
            case 92:
            this.HomeOfflineEditor = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 93:
            this.SaveOfflineNameButton = ((System.Windows.Controls.Button)(target));
            
            #line 1327 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveOfflineNameClicked);
            
            #line default
            #line hidden
            return;
            case 94:
            this.OfflineNameInput = ((System.Windows.Controls.TextBox)(target));
            
            #line 1331 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.OfflineNameKeyDown);
            
            #line default
            #line hidden
            return;
            case 95:
            this.OfflineSkinPreview = ((System.Windows.Controls.Image)(target));
            return;
            case 96:
            this.ConfigureOfflineSkinButton = ((System.Windows.Controls.Button)(target));
            
            #line 1334 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ConfigureOfflineSkinClicked);
            
            #line default
            #line hidden
            return;
            case 97:
            this.PreviewOfflineSkinButton = ((System.Windows.Controls.Button)(target));
            
            #line 1338 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.PreviewOfflineSkinClicked);
            
            #line default
            #line hidden
            return;
            case 98:
            this.BrowseOfflineSkinButton = ((System.Windows.Controls.Button)(target));
            
            #line 1344 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowseOfflineSkinClicked);
            
            #line default
            #line hidden
            return;
            case 99:
            this.ClearOfflineSkinButton = ((System.Windows.Controls.Button)(target));
            
            #line 1345 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearOfflineSkinClicked);
            
            #line default
            #line hidden
            return;
            case 100:
            this.HomeOfflineStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 101:
            this.ThirdPartyEnabled = ((System.Windows.Controls.CheckBox)(target));
            
            #line 1358 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.ThirdPartyEnabledChanged);
            
            #line default
            #line hidden
            
            #line 1358 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += new System.Windows.RoutedEventHandler(this.ThirdPartyEnabledChanged);
            
            #line default
            #line hidden
            return;
            case 102:
            this.HomeMicrosoftEditor = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 103:
            this.HomeMicrosoftLogin = ((System.Windows.Controls.Button)(target));
            
            #line 1361 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.UserSignInClicked);
            
            #line default
            #line hidden
            return;
            case 104:
            this.HomeMicrosoftIdentity = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 105:
            this.SkinSiteCard = ((System.Windows.Controls.Border)(target));
            return;
            case 106:
            this.SkinSiteSwitchButton = ((System.Windows.Controls.Button)(target));
            
            #line 1381 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SkinSiteSwitchClicked);
            
            #line default
            #line hidden
            return;
            case 107:
            this.SkinSiteLogoutButton = ((System.Windows.Controls.Button)(target));
            
            #line 1383 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ThirdPartyLogoutClicked);
            
            #line default
            #line hidden
            return;
            case 108:
            this.SkinSiteSkin = ((System.Windows.Controls.Image)(target));
            return;
            case 109:
            this.SkinSiteRoleName = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 110:
            this.SkinSiteStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 111:
            this.SkinSiteLoginButton = ((System.Windows.Controls.Button)(target));
            
            #line 1389 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SkinSiteLoginClicked);
            
            #line default
            #line hidden
            return;
            case 112:
            this.CancelSkinSiteLoginButton = ((System.Windows.Controls.Button)(target));
            
            #line 1391 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelSkinSiteLoginClicked);
            
            #line default
            #line hidden
            return;
            case 113:
            this.SkinSiteRolePicker = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 114:
            this.SkinSiteRoleApplyButton = ((System.Windows.Controls.Button)(target));
            
            #line 1393 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SkinSiteRoleApplyClicked);
            
            #line default
            #line hidden
            return;
            case 115:
            this.SkinSiteRolesInput = ((System.Windows.Controls.ComboBox)(target));
            
            #line 1396 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SkinSiteRoleSelectionChanged);
            
            #line default
            #line hidden
            return;
            case 116:
            this.ThirdPartyCard = ((System.Windows.Controls.Border)(target));
            return;
            case 117:
            this.ThirdPartyLogoutButton = ((System.Windows.Controls.Button)(target));
            
            #line 1399 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ThirdPartyLogoutClicked);
            
            #line default
            #line hidden
            return;
            case 118:
            this.ThirdPartySkin = ((System.Windows.Controls.Image)(target));
            return;
            case 119:
            this.ThirdPartyRoleName = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 120:
            this.ThirdPartyStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 121:
            this.ThirdPartyServerPreset = ((System.Windows.Controls.ComboBox)(target));
            
            #line 1408 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ThirdPartyServerPresetChanged);
            
            #line default
            #line hidden
            return;
            case 122:
            this.ThirdPartyServerInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 123:
            this.ThirdPartyAccount = ((System.Windows.Controls.TextBox)(target));
            return;
            case 124:
            this.ThirdPartyPassword = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 125:
            this.ThirdPartyLoginButton = ((System.Windows.Controls.Button)(target));
            
            #line 1421 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ThirdPartyLoginClicked);
            
            #line default
            #line hidden
            return;
            case 126:
            this.InstancesPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 127:
            this.InstanceGroupByInput = ((System.Windows.Controls.ComboBox)(target));
            
            #line 1437 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.InstanceGroupByChanged);
            
            #line default
            #line hidden
            return;
            case 128:
            this.MigrateButton = ((System.Windows.Controls.Button)(target));
            
            #line 1441 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MigrateLaunchersClicked);
            
            #line default
            #line hidden
            return;
            case 129:
            this.ImportModpackButton = ((System.Windows.Controls.Button)(target));
            
            #line 1444 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportModpackClicked);
            
            #line default
            #line hidden
            return;
            case 130:
            this.NewInstanceButton = ((System.Windows.Controls.Button)(target));
            
            #line 1446 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.NewInstanceClicked);
            
            #line default
            #line hidden
            return;
            case 131:
            this.OfflineSkinInstanceGuide = ((System.Windows.Controls.Border)(target));
            return;
            case 132:
            
            #line 1453 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelOfflineSkinGuideClicked);
            
            #line default
            #line hidden
            return;
            case 133:
            this.ConfigureSkinForSelectedInstanceButton = ((System.Windows.Controls.Button)(target));
            
            #line 1460 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ConfigureSkinForSelectedInstanceClicked);
            
            #line default
            #line hidden
            return;
            case 134:
            this.InstanceList = ((System.Windows.Controls.ListBox)(target));
            
            #line 1473 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.InstanceSelected);
            
            #line default
            #line hidden
            
            #line 1473 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).DragOver += new System.Windows.DragEventHandler(this.InstanceListDragOver);
            
            #line default
            #line hidden
            
            #line 1473 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).Drop += new System.Windows.DragEventHandler(this.InstanceListDrop);
            
            #line default
            #line hidden
            
            #line 1474 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.InstanceItemMouseDown);
            
            #line default
            #line hidden
            
            #line 1474 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).PreviewMouseMove += new System.Windows.Input.MouseEventHandler(this.InstanceItemMouseMove);
            
            #line default
            #line hidden
            return;
            case 135:
            this.EmptyInstances = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 136:
            
            #line 1478 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.VersionsClicked);
            
            #line default
            #line hidden
            return;
            case 137:
            
            #line 1479 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportModpackClicked);
            
            #line default
            #line hidden
            return;
            case 138:
            this.InstanceIconPreview = ((System.Windows.Controls.Image)(target));
            return;
            case 139:
            this.InstanceHeading = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 140:
            this.InstanceSubtitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 141:
            this.InstallButton = ((System.Windows.Controls.Button)(target));
            
            #line 1497 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.InstallClicked);
            
            #line default
            #line hidden
            return;
            case 142:
            this.LaunchButton = ((System.Windows.Controls.Button)(target));
            
            #line 1502 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.LaunchClicked);
            
            #line default
            #line hidden
            return;
            case 143:
            this.InstanceDetails = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 144:
            this.InstanceName = ((System.Windows.Controls.TextBox)(target));
            return;
            case 145:
            this.InstanceMemory = ((System.Windows.Controls.TextBox)(target));
            return;
            case 146:
            this.BrowseInstanceJavaButton = ((System.Windows.Controls.Button)(target));
            
            #line 1587 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowseInstanceJavaClicked);
            
            #line default
            #line hidden
            return;
            case 147:
            this.DetectInstanceJavaButton = ((System.Windows.Controls.Button)(target));
            
            #line 1590 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.DetectInstanceJavaClicked);
            
            #line default
            #line hidden
            return;
            case 148:
            this.InstanceJavaPath = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 149:
            this.InstanceJavaEffective = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 150:
            this.InstanceJvmArgs = ((System.Windows.Controls.TextBox)(target));
            return;
            case 151:
            this.ChooseInstanceIconButton = ((System.Windows.Controls.Button)(target));
            
            #line 1603 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ChooseInstanceIconClicked);
            
            #line default
            #line hidden
            return;
            case 152:
            this.ClearInstanceIconButton = ((System.Windows.Controls.Button)(target));
            
            #line 1607 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearInstanceIconClicked);
            
            #line default
            #line hidden
            return;
            case 153:
            this.InstanceIconHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 154:
            this.InstanceGroupInput = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 155:
            this.ApplyInstanceSettingsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1618 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyInstanceSettingsClicked);
            
            #line default
            #line hidden
            return;
            case 156:
            this.SaveInstanceButton = ((System.Windows.Controls.Button)(target));
            
            #line 1623 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveInstanceClicked);
            
            #line default
            #line hidden
            return;
            case 157:
            this.InstanceDirectoryText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 158:
            
            #line 1629 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenGameClicked);
            
            #line default
            #line hidden
            return;
            case 159:
            this.SelectInstanceDirectoryButton = ((System.Windows.Controls.Button)(target));
            
            #line 1632 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectInstanceDirectoryClicked);
            
            #line default
            #line hidden
            return;
            case 160:
            this.ResetInstanceDirectoryButton = ((System.Windows.Controls.Button)(target));
            
            #line 1635 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetInstanceDirectoryClicked);
            
            #line default
            #line hidden
            return;
            case 161:
            this.ModsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1642 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ManageInstanceModsClicked);
            
            #line default
            #line hidden
            return;
            case 162:
            this.BisectButton = ((System.Windows.Controls.Button)(target));
            
            #line 1645 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenBisectClicked);
            
            #line default
            #line hidden
            return;
            case 163:
            this.I18nButton = ((System.Windows.Controls.Button)(target));
            
            #line 1648 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenI18nClicked);
            
            #line default
            #line hidden
            return;
            case 164:
            this.MobileExportButton = ((System.Windows.Controls.Button)(target));
            
            #line 1651 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenMobileExportClicked);
            
            #line default
            #line hidden
            return;
            case 165:
            
            #line 1658 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenPreflightClicked);
            
            #line default
            #line hidden
            return;
            case 166:
            
            #line 1661 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenPerformanceClicked);
            
            #line default
            #line hidden
            return;
            case 167:
            
            #line 1664 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenSecurityClicked);
            
            #line default
            #line hidden
            return;
            case 168:
            
            #line 1667 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenLogClicked);
            
            #line default
            #line hidden
            return;
            case 169:
            this.ScreenshotsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1670 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ScreenshotsClicked);
            
            #line default
            #line hidden
            return;
            case 170:
            this.CreateSnapshotButton = ((System.Windows.Controls.Button)(target));
            
            #line 1673 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CreateSnapshotClicked);
            
            #line default
            #line hidden
            return;
            case 171:
            this.RestoreSnapshotButton = ((System.Windows.Controls.Button)(target));
            
            #line 1676 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RestoreSnapshotClicked);
            
            #line default
            #line hidden
            return;
            case 172:
            this.AssistantButton = ((System.Windows.Controls.Button)(target));
            
            #line 1679 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenAssistantClicked);
            
            #line default
            #line hidden
            return;
            case 173:
            this.GraphicsProfileButton = ((System.Windows.Controls.Button)(target));
            
            #line 1682 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenGraphicsProfileClicked);
            
            #line default
            #line hidden
            return;
            case 174:
            this.UpgradeRadarButton = ((System.Windows.Controls.Button)(target));
            
            #line 1685 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenUpgradeRadarClicked);
            
            #line default
            #line hidden
            return;
            case 175:
            this.FileProvenanceButton = ((System.Windows.Controls.Button)(target));
            
            #line 1688 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenFileProvenanceClicked);
            
            #line default
            #line hidden
            return;
            case 176:
            this.ContentUpdatesButton = ((System.Windows.Controls.Button)(target));
            
            #line 1691 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenContentUpdatesClicked);
            
            #line default
            #line hidden
            return;
            case 177:
            this.ScanConflictsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1694 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenConflictScanClicked);
            
            #line default
            #line hidden
            return;
            case 178:
            this.SnapshotsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1697 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenSnapshotsWindowClicked);
            
            #line default
            #line hidden
            return;
            case 179:
            this.CopyInstanceButton = ((System.Windows.Controls.Button)(target));
            
            #line 1700 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CopyInstanceClicked);
            
            #line default
            #line hidden
            return;
            case 180:
            this.CrashReportsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1703 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CrashReportsClicked);
            
            #line default
            #line hidden
            return;
            case 181:
            this.PackLogsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1706 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.PackLogsClicked);
            
            #line default
            #line hidden
            return;
            case 182:
            this.ExportModpackButton = ((System.Windows.Controls.Button)(target));
            
            #line 1709 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportModpackClicked);
            
            #line default
            #line hidden
            return;
            case 183:
            this.UpdateModpackButton = ((System.Windows.Controls.Button)(target));
            
            #line 1712 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.UpdateModpackClicked);
            
            #line default
            #line hidden
            return;
            case 184:
            this.RemoveButton = ((System.Windows.Controls.Button)(target));
            
            #line 1715 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RemoveInstanceClicked);
            
            #line default
            #line hidden
            return;
            case 185:
            this.VersionsPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 186:
            this.RefreshButton = ((System.Windows.Controls.Button)(target));
            
            #line 1739 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshClicked);
            
            #line default
            #line hidden
            return;
            case 187:
            this.OfflineSkinVersionGuide = ((System.Windows.Controls.Border)(target));
            return;
            case 188:
            
            #line 1750 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelOfflineSkinGuideClicked);
            
            #line default
            #line hidden
            return;
            case 189:
            this.ReleaseFilter = ((System.Windows.Controls.RadioButton)(target));
            
            #line 1757 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.VersionFilterChanged);
            
            #line default
            #line hidden
            return;
            case 190:
            this.SnapshotFilter = ((System.Windows.Controls.RadioButton)(target));
            
            #line 1758 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.VersionFilterChanged);
            
            #line default
            #line hidden
            return;
            case 191:
            
            #line 1759 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.VersionFilterChanged);
            
            #line default
            #line hidden
            return;
            case 192:
            this.VersionSearch = ((System.Windows.Controls.TextBox)(target));
            
            #line 1763 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.TextBoxBase)(target)).TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.VersionSearchChanged);
            
            #line default
            #line hidden
            return;
            case 193:
            this.VersionLoadingBar = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 194:
            this.VersionCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 195:
            this.VersionList = ((System.Windows.Controls.ListBox)(target));
            
            #line 1792 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.VersionSelected);
            
            #line default
            #line hidden
            
            #line 1793 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Control)(target)).MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.VersionDoubleClicked);
            
            #line default
            #line hidden
            return;
            case 196:
            
            #line 1800 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshClicked);
            
            #line default
            #line hidden
            return;
            case 197:
            this.CreateVersionButton = ((System.Windows.Controls.Button)(target));
            
            #line 1802 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CreateVersionClicked);
            
            #line default
            #line hidden
            return;
            case 198:
            this.ModsPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 199:
            this.OpenModFolderButton = ((System.Windows.Controls.Button)(target));
            
            #line 1810 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenModFolderClicked);
            
            #line default
            #line hidden
            return;
            case 200:
            this.ImportModsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1813 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportModsClicked);
            
            #line default
            #line hidden
            return;
            case 201:
            this.ModInstancePicker = ((System.Windows.Controls.ComboBox)(target));
            
            #line 1830 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ModInstanceChanged);
            
            #line default
            #line hidden
            return;
            case 202:
            this.ModDirectoryPath = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 203:
            this.ModDirectoryNotice = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 204:
            this.CheckModUpdatesButton = ((System.Windows.Controls.Button)(target));
            
            #line 1848 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CheckModUpdatesClicked);
            
            #line default
            #line hidden
            return;
            case 205:
            this.CheckModDepsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1851 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CheckModDependenciesClicked);
            
            #line default
            #line hidden
            return;
            case 206:
            this.RefreshModsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1854 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshModsClicked);
            
            #line default
            #line hidden
            return;
            case 207:
            this.RemovedModsCheck = ((System.Windows.Controls.CheckBox)(target));
            
            #line 1858 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.ModViewChanged);
            
            #line default
            #line hidden
            
            #line 1858 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += new System.Windows.RoutedEventHandler(this.ModViewChanged);
            
            #line default
            #line hidden
            return;
            case 208:
            this.ModSearch = ((System.Windows.Controls.TextBox)(target));
            
            #line 1862 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.TextBoxBase)(target)).TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.ModSearchChanged);
            
            #line default
            #line hidden
            return;
            case 209:
            this.ModSummary = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 210:
            this.ModList = ((System.Windows.Controls.ListBox)(target));
            
            #line 1898 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ModSelectionChanged);
            
            #line default
            #line hidden
            
            #line 1900 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).DragOver += new System.Windows.DragEventHandler(this.ModsDragOver);
            
            #line default
            #line hidden
            
            #line 1901 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).Drop += new System.Windows.DragEventHandler(this.ModsDropped);
            
            #line default
            #line hidden
            return;
            case 211:
            
            #line 1940 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportModsClicked);
            
            #line default
            #line hidden
            return;
            case 212:
            
            #line 1943 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenModFolderClicked);
            
            #line default
            #line hidden
            return;
            case 213:
            
            #line 1946 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.InstancesClicked);
            
            #line default
            #line hidden
            return;
            case 214:
            this.ActiveModActions = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 215:
            this.EnableModsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1960 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.EnableModsClicked);
            
            #line default
            #line hidden
            return;
            case 216:
            this.DisableModsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1963 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.DisableModsClicked);
            
            #line default
            #line hidden
            return;
            case 217:
            this.MoveOutModsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1966 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoveOutModsClicked);
            
            #line default
            #line hidden
            return;
            case 218:
            this.RestoreModsButton = ((System.Windows.Controls.Button)(target));
            
            #line 1969 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RestoreModsClicked);
            
            #line default
            #line hidden
            return;
            case 219:
            this.PacksPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 220:
            this.OpenPackFolderButton = ((System.Windows.Controls.Button)(target));
            
            #line 1977 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenPackFolderClicked);
            
            #line default
            #line hidden
            return;
            case 221:
            this.ImportPacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 1980 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportPacksClicked);
            
            #line default
            #line hidden
            return;
            case 222:
            this.PackInstancePicker = ((System.Windows.Controls.ComboBox)(target));
            
            #line 1997 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PackInstanceChanged);
            
            #line default
            #line hidden
            return;
            case 223:
            this.PackKindInput = ((System.Windows.Controls.ComboBox)(target));
            
            #line 2023 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PackKindChanged);
            
            #line default
            #line hidden
            return;
            case 224:
            this.PackDirectoryPath = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 225:
            this.ShaderStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 226:
            this.PackDirectoryNotice = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 227:
            this.RefreshPacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2043 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshPacksClicked);
            
            #line default
            #line hidden
            return;
            case 228:
            this.RemovedPacksCheck = ((System.Windows.Controls.CheckBox)(target));
            
            #line 2047 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.PackViewChanged);
            
            #line default
            #line hidden
            
            #line 2047 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += new System.Windows.RoutedEventHandler(this.PackViewChanged);
            
            #line default
            #line hidden
            return;
            case 229:
            this.PackSearch = ((System.Windows.Controls.TextBox)(target));
            
            #line 2051 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.TextBoxBase)(target)).TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.PackSearchChanged);
            
            #line default
            #line hidden
            return;
            case 230:
            this.PackSummary = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 231:
            this.PackList = ((System.Windows.Controls.ListBox)(target));
            
            #line 2099 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PackSelectionChanged);
            
            #line default
            #line hidden
            
            #line 2101 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).DragOver += new System.Windows.DragEventHandler(this.PacksDragOver);
            
            #line default
            #line hidden
            
            #line 2102 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).Drop += new System.Windows.DragEventHandler(this.PacksDropped);
            
            #line default
            #line hidden
            return;
            case 232:
            
            #line 2150 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportPacksClicked);
            
            #line default
            #line hidden
            return;
            case 233:
            
            #line 2153 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenPackFolderClicked);
            
            #line default
            #line hidden
            return;
            case 234:
            
            #line 2156 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.InstancesClicked);
            
            #line default
            #line hidden
            return;
            case 235:
            this.ActivePackActions = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 236:
            this.EnablePacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2171 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.EnablePacksClicked);
            
            #line default
            #line hidden
            return;
            case 237:
            this.DisablePacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2174 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.DisablePacksClicked);
            
            #line default
            #line hidden
            return;
            case 238:
            this.MoveUpPacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2177 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoveUpPacksClicked);
            
            #line default
            #line hidden
            return;
            case 239:
            this.MoveDownPacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2180 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoveDownPacksClicked);
            
            #line default
            #line hidden
            return;
            case 240:
            this.MoveOutPacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2183 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoveOutPacksClicked);
            
            #line default
            #line hidden
            return;
            case 241:
            this.RestorePacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2186 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RestorePacksClicked);
            
            #line default
            #line hidden
            return;
            case 242:
            this.DatapacksPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 243:
            this.OpenDatapackFolderButton = ((System.Windows.Controls.Button)(target));
            
            #line 2216 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenDatapackFolderClicked);
            
            #line default
            #line hidden
            return;
            case 244:
            this.ImportDatapacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2219 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportDatapacksClicked);
            
            #line default
            #line hidden
            return;
            case 245:
            this.DatapackInstancePicker = ((System.Windows.Controls.ComboBox)(target));
            
            #line 2234 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.DatapackInstanceChanged);
            
            #line default
            #line hidden
            return;
            case 246:
            this.DatapackWorldPicker = ((System.Windows.Controls.ComboBox)(target));
            
            #line 2255 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.DatapackWorldChanged);
            
            #line default
            #line hidden
            return;
            case 247:
            this.DatapackDirectoryPath = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 248:
            this.DatapackDirectoryNotice = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 249:
            this.RefreshDatapacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2275 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshDatapacksClicked);
            
            #line default
            #line hidden
            return;
            case 250:
            this.RemovedDatapacksCheck = ((System.Windows.Controls.CheckBox)(target));
            
            #line 2279 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += new System.Windows.RoutedEventHandler(this.DatapackViewChanged);
            
            #line default
            #line hidden
            
            #line 2279 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += new System.Windows.RoutedEventHandler(this.DatapackViewChanged);
            
            #line default
            #line hidden
            return;
            case 251:
            this.DatapackSummary = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 252:
            this.DatapackList = ((System.Windows.Controls.ListBox)(target));
            
            #line 2285 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.DatapackSelectionChanged);
            
            #line default
            #line hidden
            
            #line 2286 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).DragOver += new System.Windows.DragEventHandler(this.DatapacksDragOver);
            
            #line default
            #line hidden
            
            #line 2287 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).Drop += new System.Windows.DragEventHandler(this.DatapacksDropped);
            
            #line default
            #line hidden
            return;
            case 253:
            
            #line 2319 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportDatapacksClicked);
            
            #line default
            #line hidden
            return;
            case 254:
            
            #line 2322 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenDatapackFolderClicked);
            
            #line default
            #line hidden
            return;
            case 255:
            
            #line 2325 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.InstancesClicked);
            
            #line default
            #line hidden
            return;
            case 256:
            this.ActiveDatapackActions = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 257:
            this.MoveOutDatapacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2338 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoveOutDatapacksClicked);
            
            #line default
            #line hidden
            return;
            case 258:
            this.RestoreDatapacksButton = ((System.Windows.Controls.Button)(target));
            
            #line 2341 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RestoreDatapacksClicked);
            
            #line default
            #line hidden
            return;
            case 259:
            this.MultiplayerPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 260:
            this.RoomStateTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 261:
            this.RoomStateDetail = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 262:
            this.RoomAddressPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 263:
            this.RoomAddressInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 264:
            this.CreateRoomButton = ((System.Windows.Controls.Button)(target));
            
            #line 2383 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CreateRoomClicked);
            
            #line default
            #line hidden
            return;
            case 265:
            this.RoomActiveActions = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 266:
            this.RoomCodeText = ((System.Windows.Controls.TextBox)(target));
            return;
            case 267:
            this.CopyRoomCodeButton = ((System.Windows.Controls.Button)(target));
            
            #line 2420 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CopyRoomCodeClicked);
            
            #line default
            #line hidden
            return;
            case 268:
            this.CopyRoomInviteButton = ((System.Windows.Controls.Button)(target));
            
            #line 2423 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CopyRoomInviteClicked);
            
            #line default
            #line hidden
            return;
            case 269:
            this.CloseRoomButton = ((System.Windows.Controls.Button)(target));
            
            #line 2426 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseRoomClicked);
            
            #line default
            #line hidden
            return;
            case 270:
            this.RoomJoinCodeInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 271:
            this.JoinByCodeButton = ((System.Windows.Controls.Button)(target));
            
            #line 2439 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.JoinByCodeClicked);
            
            #line default
            #line hidden
            return;
            case 272:
            this.QuickPlayAddress = ((System.Windows.Controls.TextBox)(target));
            return;
            case 273:
            this.QuickPlayButton = ((System.Windows.Controls.Button)(target));
            
            #line 2459 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.QuickPlayClicked);
            
            #line default
            #line hidden
            return;
            case 274:
            this.NewsPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 275:
            this.RefreshNewsButton = ((System.Windows.Controls.Button)(target));
            
            #line 2467 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshNewsClicked);
            
            #line default
            #line hidden
            return;
            case 276:
            this.NewsList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 278:
            this.NewsEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 279:
            
            #line 2508 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshNewsClicked);
            
            #line default
            #line hidden
            return;
            case 280:
            this.SkinLibraryPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 281:
            this.RefreshSkinsButton = ((System.Windows.Controls.Button)(target));
            
            #line 2515 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshSkinsClicked);
            
            #line default
            #line hidden
            return;
            case 282:
            this.SkinLibraryEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 283:
            this.SkinLibraryList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 285:
            this.WorldsPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 286:
            this.BackupAllWorldsButton = ((System.Windows.Controls.Button)(target));
            
            #line 2557 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BackupAllWorldsClicked);
            
            #line default
            #line hidden
            return;
            case 287:
            
            #line 2560 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenSavesClicked);
            
            #line default
            #line hidden
            return;
            case 288:
            
            #line 2563 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshWorldsClicked);
            
            #line default
            #line hidden
            return;
            case 289:
            this.WorldsInstanceText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 290:
            this.WorldsEmptyText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 291:
            this.WorldList = ((System.Windows.Controls.ListBox)(target));
            
            #line 2603 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.WorldSelectionChanged);
            
            #line default
            #line hidden
            return;
            case 292:
            this.WorldDetailTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 293:
            this.WorldDetailSubtitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 294:
            this.BackupWorldButton = ((System.Windows.Controls.Button)(target));
            
            #line 2631 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BackupWorldClicked);
            
            #line default
            #line hidden
            return;
            case 295:
            this.RepairWorldButton = ((System.Windows.Controls.Button)(target));
            
            #line 2635 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RepairWorldClicked);
            
            #line default
            #line hidden
            return;
            case 296:
            
            #line 2638 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenSelectedWorldClicked);
            
            #line default
            #line hidden
            return;
            case 297:
            this.WorldBackupEmptyText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 298:
            this.WorldBackupList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 301:
            this.WorldsStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 302:
            this.ResourcesPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 303:
            this.DownloadVersionButton = ((System.Windows.Controls.Button)(target));
            
            #line 2799 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.DownloadResourceVersionClicked);
            
            #line default
            #line hidden
            return;
            case 304:
            this.ResourceInstancePicker = ((System.Windows.Controls.ComboBox)(target));
            
            #line 2819 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ResourceInstanceChanged);
            
            #line default
            #line hidden
            return;
            case 305:
            this.SearchResourcesButton = ((System.Windows.Controls.Button)(target));
            
            #line 2824 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SearchResourcesClicked);
            
            #line default
            #line hidden
            return;
            case 306:
            this.ResourceSearch = ((System.Windows.Controls.TextBox)(target));
            
            #line 2834 "..\..\..\MainWindow.xaml"
            ((System.Windows.UIElement)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.ResourceSearchKeyDown);
            
            #line default
            #line hidden
            return;
            case 307:
            this.ResourceFacetText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 308:
            this.ResourceSummary = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 309:
            this.ResourceResults = ((System.Windows.Controls.ListBox)(target));
            
            #line 2855 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ResourceResultSelected);
            
            #line default
            #line hidden
            return;
            case 310:
            this.MoreResourcesButton = ((System.Windows.Controls.Button)(target));
            
            #line 2864 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoreResourcesClicked);
            
            #line default
            #line hidden
            return;
            case 311:
            this.ResourceVersions = ((System.Windows.Controls.ListBox)(target));
            
            #line 2891 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ResourceVersionSelected);
            
            #line default
            #line hidden
            return;
            case 312:
            this.CommentsPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 313:
            this.RefreshCommentsButton = ((System.Windows.Controls.Button)(target));
            
            #line 2905 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshCommentsClicked);
            
            #line default
            #line hidden
            return;
            case 314:
            this.CommentDraft = ((System.Windows.Controls.TextBox)(target));
            return;
            case 315:
            this.CancelCommentButton = ((System.Windows.Controls.Button)(target));
            
            #line 2923 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelCommentClicked);
            
            #line default
            #line hidden
            return;
            case 316:
            this.PostCommentButton = ((System.Windows.Controls.Button)(target));
            
            #line 2926 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.PostCommentClicked);
            
            #line default
            #line hidden
            return;
            case 317:
            this.CommentsPostingNote = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 318:
            this.CommentDeliveryStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 319:
            this.CommentsListStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 320:
            this.CommentsList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 321:
            this.MoreCommentsButton = ((System.Windows.Controls.Button)(target));
            
            #line 2947 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoreCommentsClicked);
            
            #line default
            #line hidden
            return;
            case 322:
            this.SettingsPage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 323:
            this.SettingsAccountSegment = ((System.Windows.Controls.Button)(target));
            
            #line 2959 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SettingsCategoryClicked);
            
            #line default
            #line hidden
            return;
            case 324:
            this.SettingsLaunchSegment = ((System.Windows.Controls.Button)(target));
            
            #line 2962 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SettingsCategoryClicked);
            
            #line default
            #line hidden
            return;
            case 325:
            this.SettingsDownloadSegment = ((System.Windows.Controls.Button)(target));
            
            #line 2965 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SettingsCategoryClicked);
            
            #line default
            #line hidden
            return;
            case 326:
            this.SettingsOtherSegment = ((System.Windows.Controls.Button)(target));
            
            #line 2968 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SettingsCategoryClicked);
            
            #line default
            #line hidden
            return;
            case 327:
            this.SettingsAccountCard = ((System.Windows.Controls.Border)(target));
            return;
            case 328:
            this.UserProfileButton = ((System.Windows.Controls.Button)(target));
            
            #line 2985 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.UserSignInClicked);
            
            #line default
            #line hidden
            return;
            case 329:
            this.UserSignOutButton = ((System.Windows.Controls.Button)(target));
            
            #line 2987 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.UserSignOutClicked);
            
            #line default
            #line hidden
            return;
            case 330:
            this.UserSignInButton = ((System.Windows.Controls.Button)(target));
            
            #line 2990 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.UserSignInClicked);
            
            #line default
            #line hidden
            return;
            case 331:
            this.UserAccountDetail = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 332:
            this.SettingsLaunchCard = ((System.Windows.Controls.Border)(target));
            return;
            case 333:
            this.LaunchOptionsPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 334:
            this.SaveLaunchButton = ((System.Windows.Controls.Button)(target));
            
            #line 3021 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveLaunchOptionsClicked);
            
            #line default
            #line hidden
            return;
            case 335:
            this.IsolationInput = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 336:
            this.LauncherVisibilityInput = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 337:
            this.GameTitleInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 338:
            this.VersionLabelInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 339:
            this.GamePriorityInput = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 340:
            this.GameWindowModeInput = ((System.Windows.Controls.ComboBox)(target));
            
            #line 3042 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.LaunchOptionChanged);
            
            #line default
            #line hidden
            return;
            case 341:
            this.GameDimensions = ((System.Windows.Controls.Grid)(target));
            return;
            case 342:
            this.GameWidthInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 343:
            this.GameHeightInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 344:
            this.GameMemoryModeInput = ((System.Windows.Controls.ComboBox)(target));
            
            #line 3054 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.LaunchOptionChanged);
            
            #line default
            #line hidden
            return;
            case 345:
            this.CustomGameMemoryInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 346:
            this.CollectMemoryInput = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 347:
            this.AutoMemoryCaption = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 348:
            this.JvmOptimizeInput = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 349:
            this.JvmArgumentsInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 350:
            this.SettingsJavaCard = ((System.Windows.Controls.Border)(target));
            return;
            case 351:
            this.SaveJavaButton = ((System.Windows.Controls.Button)(target));
            
            #line 3070 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveJavaClicked);
            
            #line default
            #line hidden
            return;
            case 352:
            this.JavaDetail = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 353:
            this.DetectJavaButton = ((System.Windows.Controls.Button)(target));
            
            #line 3080 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.DetectJavaClicked);
            
            #line default
            #line hidden
            return;
            case 354:
            this.BrowseJavaButton = ((System.Windows.Controls.Button)(target));
            
            #line 3083 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowseJavaClicked);
            
            #line default
            #line hidden
            return;
            case 355:
            this.JavaPathInput = ((System.Windows.Controls.TextBox)(target));
            return;
            case 356:
            this.SettingsResourcesCard = ((System.Windows.Controls.Border)(target));
            return;
            case 357:
            this.SaveResourceBrowserButton = ((System.Windows.Controls.Button)(target));
            
            #line 3113 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveResourceBrowserClicked);
            
            #line default
            #line hidden
            return;
            case 358:
            this.ResourceBrowserEnabled = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 359:
            this.CurseForgeKeyInput = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 360:
            this.SettingsDownloadCard = ((System.Windows.Controls.Border)(target));
            return;
            case 361:
            this.SaveDownloadSourceButton = ((System.Windows.Controls.Button)(target));
            
            #line 3134 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveDownloadSourceClicked);
            
            #line default
            #line hidden
            return;
            case 362:
            this.DownloadSourceInput = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 363:
            this.AllowGameDownloadInput = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 364:
            this.DownloadRegionInput = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 365:
            this.RegionPolicyHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 366:
            this.MirrorAttribution = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 367:
            this.SettingsDataCard = ((System.Windows.Controls.Border)(target));
            return;
            case 368:
            
            #line 3154 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenDataClicked);
            
            #line default
            #line hidden
            return;
            case 369:
            this.DataPath = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 370:
            this.SettingsUpdateCard = ((System.Windows.Controls.Border)(target));
            return;
            case 371:
            this.CheckUpdatesButton = ((System.Windows.Controls.Button)(target));
            
            #line 3166 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CheckUpdatesClicked);
            
            #line default
            #line hidden
            return;
            case 372:
            this.LauncherVersion = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 373:
            this.SettingsWorldBackupCard = ((System.Windows.Controls.Border)(target));
            return;
            case 374:
            this.AutoWorldBackupCheckBox = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 375:
            this.SafetySnapshotCheckBox = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 376:
            this.SafetySnapshotKeepSelect = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 377:
            this.WorldBackupRetentionSelect = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 378:
            this.SaveWorldBackupButton = ((System.Windows.Controls.Button)(target));
            
            #line 3203 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveWorldBackupClicked);
            
            #line default
            #line hidden
            return;
            case 379:
            this.SettingsDataRootCard = ((System.Windows.Controls.Border)(target));
            return;
            case 380:
            this.DataRootPath = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 381:
            this.OpenDataRootButton = ((System.Windows.Controls.Button)(target));
            
            #line 3217 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenDataRootClicked);
            
            #line default
            #line hidden
            return;
            case 382:
            this.ChangeDataRootButton = ((System.Windows.Controls.Button)(target));
            
            #line 3219 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ChangeDataRootClicked);
            
            #line default
            #line hidden
            return;
            case 383:
            this.TogglePortableButton = ((System.Windows.Controls.Button)(target));
            
            #line 3221 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.TogglePortableClicked);
            
            #line default
            #line hidden
            return;
            case 384:
            this.ResetDataRootButton = ((System.Windows.Controls.Button)(target));
            
            #line 3223 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetDataRootClicked);
            
            #line default
            #line hidden
            return;
            case 385:
            this.SettingsSyncCard = ((System.Windows.Controls.Border)(target));
            return;
            case 386:
            this.SyncStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 387:
            this.SyncSettingsButton = ((System.Windows.Controls.Button)(target));
            
            #line 3234 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenSyncSettingsClicked);
            
            #line default
            #line hidden
            return;
            case 388:
            this.SettingsGuardianCard = ((System.Windows.Controls.Border)(target));
            return;
            case 389:
            this.GuardianStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 390:
            this.GuardianSettingsButton = ((System.Windows.Controls.Button)(target));
            
            #line 3245 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenGuardianSettingsClicked);
            
            #line default
            #line hidden
            return;
            case 391:
            this.SettingsLayoutCard = ((System.Windows.Controls.Border)(target));
            return;
            case 392:
            this.CustomizeSidebarButton = ((System.Windows.Controls.Button)(target));
            
            #line 3256 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CustomizeSidebarClicked);
            
            #line default
            #line hidden
            return;
            case 393:
            this.CustomizeHomeLayoutButton = ((System.Windows.Controls.Button)(target));
            
            #line 3258 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CustomizeHomeLayoutClicked);
            
            #line default
            #line hidden
            return;
            case 394:
            this.ResetLayoutButton = ((System.Windows.Controls.Button)(target));
            
            #line 3260 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetLayoutClicked);
            
            #line default
            #line hidden
            return;
            case 395:
            this.OpenOnboardingButton = ((System.Windows.Controls.Button)(target));
            
            #line 3263 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenOnboardingClicked);
            
            #line default
            #line hidden
            return;
            case 396:
            this.OpenHelpButton = ((System.Windows.Controls.Button)(target));
            
            #line 3265 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenHelpClicked);
            
            #line default
            #line hidden
            return;
            case 397:
            this.OpenPlayStatsButton = ((System.Windows.Controls.Button)(target));
            
            #line 3268 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenPlayStatsClicked);
            
            #line default
            #line hidden
            return;
            case 398:
            this.OpenStorageButton = ((System.Windows.Controls.Button)(target));
            
            #line 3271 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenStorageClicked);
            
            #line default
            #line hidden
            return;
            case 399:
            this.SaveErrorReportingButton = ((System.Windows.Controls.Button)(target));
            
            #line 3274 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveErrorReportingClicked);
            
            #line default
            #line hidden
            return;
            case 400:
            this.ErrorReportingMode = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 401:
            this.SettingsAppearanceCard = ((System.Windows.Controls.Border)(target));
            return;
            case 402:
            
            #line 3284 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveAppearanceClicked);
            
            #line default
            #line hidden
            return;
            case 403:
            this.AppearanceOverlay = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 404:
            
            #line 3300 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenBackgroundFolderClicked);
            
            #line default
            #line hidden
            return;
            case 405:
            
            #line 3302 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshBackgroundClicked);
            
            #line default
            #line hidden
            return;
            case 406:
            this.AppearanceMusic = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 407:
            
            #line 3314 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenMusicFolderClicked);
            
            #line default
            #line hidden
            return;
            case 408:
            
            #line 3316 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshMusicClicked);
            
            #line default
            #line hidden
            return;
            case 409:
            this.AppearanceTitleMode = ((System.Windows.Controls.ComboBox)(target));
            
            #line 3324 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AppearanceInputChanged);
            
            #line default
            #line hidden
            return;
            case 410:
            this.AppearanceTitleText = ((System.Windows.Controls.TextBox)(target));
            return;
            case 411:
            this.AppearanceTitleFolder = ((System.Windows.Controls.Button)(target));
            
            #line 3327 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenTitleFolderClicked);
            
            #line default
            #line hidden
            return;
            case 412:
            this.AppearanceHomeMode = ((System.Windows.Controls.ComboBox)(target));
            
            #line 3331 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AppearanceInputChanged);
            
            #line default
            #line hidden
            return;
            case 413:
            this.AppearanceLocalPicker = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 414:
            
            #line 3337 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowseHomeClicked);
            
            #line default
            #line hidden
            return;
            case 415:
            this.AppearanceLocalHome = ((System.Windows.Controls.TextBox)(target));
            return;
            case 416:
            this.AppearanceOnlineHome = ((System.Windows.Controls.TextBox)(target));
            return;
            case 417:
            this.StatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 418:
            this.OperationProgress = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 419:
            this.CancelButton = ((System.Windows.Controls.Button)(target));
            
            #line 3364 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelClicked);
            
            #line default
            #line hidden
            return;
            default:
            this._contentLoaded = true;
            return;
            }
        }
    }
}
