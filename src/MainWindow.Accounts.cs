using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace IxmeTia;

public partial class MainWindow
{
    // The API root the skin-site sign-in saves (SkinSiteLoginClicked); it tells its role apart
    // from one of another Yggdrasil server.
    private const string SkinSiteApiRoot = "https://auth-portal.example/api/yggdrasil/";

    // ----- Third-party and skin-site cards -----

    private void RefreshThirdPartyControls()
    {
        var third = _data.ThirdParty;
        var saved = third.ProfileUuid.Length == 32 && third.ProfileName.Length > 0 && third.AccessTokenEncrypted.Length > 0;
        var skinSite = saved && third.ApiRoot == SkinSiteApiRoot;
        // Setting the box raises ThirdPartyEnabledChanged, which ignores a value equal to the saved one.
        ThirdPartyEnabled.IsChecked = third.Enabled;

        // Skin-site card: its role, the roles read for this account, and sign-in only while no
        // role is saved (ShowSkinSiteSessionExpired shows it again for an expired one).
        IReadOnlyList<SkinSiteRole> roles = skinSite && SkinSiteLogin.Roles.Any(role => role.Id == third.ProfileUuid)
            ? SkinSiteLogin.Roles : [];
        SkinSiteRoleName.Text = skinSite ? third.ProfileName : "未登录";
        if (skinSite)
            SkinSiteStatus.Text = !third.Enabled ? "外置登录已关闭，启动时不使用此角色。"
                : roles.Count > 1 ? $"账号下有 {roles.Count} 个角色，可在下方切换。"
                : roles.Count == 1 ? "账号下只有这一个角色，离线模式启动时使用。"
                : "离线模式启动时使用此角色。点「读取角色」可切换账号下的其他角色。";
        // During a sign-in attempt its own progress text stays.
        else if (_skinSiteSignIn is null)
            SkinSiteStatus.Text = "登录后，离线模式启动时使用皮肤站角色与皮肤。";
        SkinSiteLoginButton.Visibility = skinSite ? Visibility.Collapsed : Visibility.Visible;
        SkinSiteSwitchButton.Visibility = skinSite ? Visibility.Visible : Visibility.Collapsed;
        SkinSiteLogoutButton.Visibility = skinSite ? Visibility.Visible : Visibility.Collapsed;
        SkinSiteRolesInput.ItemsSource = roles;
        SkinSiteRolesInput.SelectedItem = roles.FirstOrDefault(role => role.Id == third.ProfileUuid);
        SkinSiteRolePicker.Visibility = roles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowRoleFace(SkinSiteSkin, skinSite ? third.UserProperties : "");

        // Yggdrasil card: shown while third-party login is on, for any server but the skin site.
        var custom = saved && !skinSite;
        ThirdPartyCard.Visibility = third.Enabled && !skinSite ? Visibility.Visible : Visibility.Collapsed;
        ThirdPartyRoleName.Text = custom ? third.ProfileName : "未登录";
        ThirdPartyStatus.Text = custom
            ? $"{(third.ServerName.Length > 0 ? third.ServerName : third.ApiRoot)} · 离线模式启动时使用此角色。"
            : "填写认证服务器地址、账号与密码后登录。";
        ThirdPartyLogoutButton.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        ShowRoleFace(ThirdPartySkin, custom ? third.UserProperties : "");
        // A logout saves an empty input; the address typed last is kept for the next login.
        if (third.ServerInput.Length > 0) ThirdPartyServerInput.Text = third.ServerInput;
        var address = ThirdPartyServerInput.Text.Trim().TrimEnd('/');
        ThirdPartyServerPreset.SelectedItem = ThirdPartyServerPreset.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag is string { Length: > 0 } tag
                && string.Equals(tag.TrimEnd('/'), address, StringComparison.OrdinalIgnoreCase))
            ?? ThirdPartyServerPreset.Items.OfType<ComboBoxItem>().FirstOrDefault();

        // The home account texts, the rail and the availability of these controls follow.
        RefreshAccount();
    }

    private void ThirdPartyEnabledChanged(object sender, RoutedEventArgs e)
    {
        var enabled = ThirdPartyEnabled.IsChecked == true;
        if (enabled == _data.ThirdParty.Enabled) return;
        // The saved role stays: turning the box on again uses it without a new login.
        if (Commit(_data with { ThirdParty = _data.ThirdParty with { Enabled = enabled } }))
            Status(!enabled ? "已关闭外置登录，启动时使用离线用户名。"
                : _data.ThirdParty.HasProfile ? $"已启用外置登录：{_data.ThirdParty.ProfileName}。"
                : "已启用外置登录。请选择认证服务器并登录。", false);
        // After a failed commit this puts the box back to the saved value.
        RefreshThirdPartyControls();
    }

    private void ThirdPartyServerPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change while the window is still being built.
        if (ThirdPartyServerInput is null || ThirdPartyServerPreset.SelectedItem is not ComboBoxItem item) return;
        if (item.Tag is string { Length: > 0 } address) ThirdPartyServerInput.Text = address;
        // "Custom" empties the box only when it still holds a preset's address.
        else if (ThirdPartyServerPreset.Items.OfType<ComboBoxItem>().Any(preset => preset.Tag is string { Length: > 0 } tag
                     && string.Equals(tag.TrimEnd('/'), ThirdPartyServerInput.Text.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
        {
            ThirdPartyServerInput.Clear();
            ThirdPartyServerInput.Focus();
        }
    }

    /// <summary>The face of the role's skin, from the textures property the server returned.</summary>
    private static void ShowRoleFace(Image target, string userProperties)
    {
        var url = RoleSkinUrl(userProperties);
        if (url is not null && Equals(target.Tag, url) && target.Source is not null) return;
        // Tag holds the address being shown, so a late download of an earlier role is dropped.
        target.Tag = url;
        target.Source = null;
        if (url is null) return;
        RenderOptions.SetBitmapScalingMode(target, BitmapScalingMode.NearestNeighbor);
        try
        {
            var skin = new BitmapImage();
            skin.BeginInit();
            skin.UriSource = url;
            skin.CacheOption = BitmapCacheOption.OnLoad;
            skin.EndInit();
            if (!skin.IsDownloading) target.Source = SkinFace(skin);
            else skin.DownloadCompleted += (_, _) =>
            {
                if (Equals(target.Tag, url)) target.Source = SkinFace(skin);
            };
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException or UnauthorizedAccessException)
        {
            LauncherDiagnostics.Write("无法读取角色皮肤", ex);
        }
    }

    /// <summary>textures.SKIN.url of the "textures" property ([{name, value: base64 JSON}]), or null.</summary>
    private static Uri? RoleSkinUrl(string userProperties)
    {
        if (userProperties.Length == 0) return null;
        try
        {
            using var properties = JsonDocument.Parse(userProperties);
            foreach (var property in properties.RootElement.EnumerateArray())
            {
                if (!property.TryGetProperty("name", out var name) || name.GetString() != "textures"
                    || !property.TryGetProperty("value", out var value)) continue;
                using var textures = JsonDocument.Parse(Convert.FromBase64String(value.GetString() ?? ""));
                if (textures.RootElement.TryGetProperty("textures", out var all) && all.TryGetProperty("SKIN", out var skin)
                    && skin.TryGetProperty("url", out var url) && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                    return uri;
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException) { }
        return null;
    }

    /// <summary>The front of the head, with the hat layer on skins that have one (as SkinFigure draws it).</summary>
    private static ImageSource? SkinFace(BitmapSource skin)
    {
        if (!OfflineSkinSetup.IsSkinSize(skin.PixelWidth, skin.PixelHeight)) return null;
        var unit = skin.PixelWidth / 64;
        var face = new DrawingGroup();
        RenderOptions.SetBitmapScalingMode(face, BitmapScalingMode.NearestNeighbor);
        foreach (var left in skin.PixelHeight == skin.PixelWidth ? new[] { 8, 40 } : [8])
            face.Children.Add(new ImageDrawing(new CroppedBitmap(skin, new Int32Rect(left * unit, 8 * unit, 8 * unit, 8 * unit)),
                new Rect(0, 0, 8, 8)));
        var image = new DrawingImage(face);
        image.Freeze();
        return image;
    }

    // ----- Offline skin -----

    /// <summary>The saved offline skin, decoded, or null when none is set or it cannot be read.</summary>
    private BitmapSource? ReadOfflineSkin()
    {
        var path = _data.OfflineSkinPath;
        if (path.Length == 0 || !File.Exists(path)) return null;
        try
        {
            if (!OfflineSkinSetup.IsSkinPng(path)) return null;
            // Read through a stream and cached at once, so the file is not held and a skin
            // downloaded over it shows the new picture.
            using var stream = File.OpenRead(path);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FormatException)
        {
            // Shown as no skin; this runs on every account refresh, so nothing is logged.
            return null;
        }
    }

    private void LoadOfflineSkinPreview()
    {
        var skin = ReadOfflineSkin();
        RenderOptions.SetBitmapScalingMode(OfflineSkinPreview, BitmapScalingMode.NearestNeighbor);
        OfflineSkinPreview.Source = skin is null ? null : SkinFace(skin);
        OfflineSkinPreview.ToolTip = skin is null ? "未选择离线皮肤" : _data.OfflineSkinPath;
        PreviewOfflineSkinButton.IsEnabled = skin is not null;
    }

    /// <summary>
    /// Asks for a skin PNG, copies it into the data folder's skins and saves it as the offline
    /// skin. False when cancelled, not a skin, or not saved.
    /// </summary>
    private bool ChooseOfflineSkin()
    {
        var dialog = new OpenFileDialog { Title = "选择离线皮肤", Filter = "Minecraft 皮肤|*.png" };
        if (dialog.ShowDialog(this) != true) return false;
        var skinsDir = Path.Combine(LauncherData.Root, "skins");
        var skinPath = Path.Combine(skinsDir, Path.GetFileName(dialog.FileName));
        var staging = skinPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (!OfflineSkinSetup.IsSkinPng(dialog.FileName))
            {
                Status("请选择 64×64、64×32 或等比例的 Minecraft 皮肤 PNG。", true);
                return false;
            }
            // The copy keeps the skin when the original is moved; staged so a failed copy never
            // replaces a skin of the same name.
            Directory.CreateDirectory(skinsDir);
            File.Copy(dialog.FileName, staging);
            File.Move(staging, skinPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status("无法保存皮肤文件。" + ErrorText(ex), true);
            return false;
        }
        finally
        {
            try { File.Delete(staging); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        if (!Commit(_data with { OfflineSkinPath = skinPath })) return false;
        LoadOfflineSkinPreview();
        return true;
    }

    private void BrowseOfflineSkinClicked(object sender, RoutedEventArgs e)
    {
        if (Busy || !ChooseOfflineSkin()) return;
        Status($"已选择离线皮肤「{Path.GetFileNameWithoutExtension(_data.OfflineSkinPath)}」。点「配置到实例」后在游戏中生效。", false);
    }

    private void ClearOfflineSkinClicked(object sender, RoutedEventArgs e)
    {
        if (Busy) return;
        // The file stays in the skins folder; instances already set up keep their copy.
        if (_data.OfflineSkinPath.Length > 0 && !Commit(_data with { OfflineSkinPath = "" })) return;
        LoadOfflineSkinPreview();
        Status("已清除离线皮肤。已配置到实例的皮肤不受影响。", false);
    }

    private void PreviewOfflineSkinClicked(object sender, RoutedEventArgs e)
    {
        if (ReadOfflineSkin() is not { } skin)
        {
            LoadOfflineSkinPreview();
            Status("没有可预览的离线皮肤，请先选择皮肤。", true);
            return;
        }
        if (!SkinFigure.IsSupported(skin))
        {
            Status("只能预览 64 或 128 像素宽的皮肤。", true);
            return;
        }
        var figure = new Canvas();
        SkinFigure.Fill(figure, skin, true);
        var layers = new CheckBox { Content = "显示外层（帽子、外套、袖子）", IsChecked = true, Margin = new Thickness(0, 16, 0, 0) };
        layers.Click += (_, _) => SkinFigure.Fill(figure, skin, layers.IsChecked == true);
        new Window
        {
            Title = "离线皮肤预览 · " + Path.GetFileNameWithoutExtension(_data.OfflineSkinPath),
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Content = new StackPanel { Margin = new Thickness(32), Children = { figure, layers } }
        }.ShowDialog();
    }

    // ----- Skin library -----

    private void SkinsClicked(object sender, RoutedEventArgs e)
    {
        ShowPage(SkinLibraryPage, SkinsNav);
        // Guardian mode can send ShowPage back to the home page; nothing is read then.
        if (SkinLibraryPage.Visibility == Visibility.Visible) _ = LoadSkinsAsync();
    }

    private async void RefreshSkinsClicked(object sender, RoutedEventArgs e) => await LoadSkinsAsync();

    private async Task LoadSkinsAsync()
    {
        // _loadingSkins stops overlapping loads when the page is opened and refreshed in a row.
        if (_loadingSkins || _lifetime.IsCancellationRequested) return;
        _loadingSkins = true;
        RefreshSkinsButton.IsEnabled = false;
        try
        {
            var skins = (await AppFeed.ReadSkinsAsync(_lifetime.Token))
                .Where(skin => skin is { Name.Length: > 0 })
                .Select(skin => new SkinEntry(skin)).ToArray();
            SkinLibraryList.ItemsSource = skins;
            SkinLibraryEmpty.Visibility = skins.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            SkinLibraryEmpty.Text = skins.Length == 0 ? "皮肤库暂时没有皮肤，请稍后刷新。" : "";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or OperationCanceledException)
        {
            SkinLibraryList.ItemsSource = null;
            SkinLibraryEmpty.Visibility = Visibility.Visible;
            SkinLibraryEmpty.Text = "无法获取皮肤库，请稍后刷新。";
        }
        finally
        {
            _loadingSkins = false;
            RefreshSkinsButton.IsEnabled = true;
        }
    }
}
