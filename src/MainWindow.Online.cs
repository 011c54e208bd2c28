/*
 * Connects the main window to AppFeed's remote services. An anonymous installation id is kept in
 * the saved data and reused by both the install report and comment posting. Remote flags and the
 * catalog decide which navigation entries and recommendation lists show, and when no flags arrived
 * everything counts as on. Comments build up in _comments across pages. _commentsLoading and
 * _commentSubmission stop loads and posts from overlapping, and UpdateCommentControls must run
 * after either one changes so the buttons match. Update checks and announcement refreshes share
 * CheckUpdatesAsync and differ only in their status text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// 启动器在线功能：安装上报、远程开关、推荐目录、更新与公告、推荐服务器、社区评论、错误报告设置。
public partial class MainWindow
{
    /// <summary>本机的匿名安装标识，没有时生成一个随机 GUID 并保存；保存失败时为空。</summary>
    private string EnsureInstallationId()
    {
        // The id is read back from _data after Commit rather than taken from the new GUID, so an
        // empty result means the commit did not take.
        if (_data.InstallationId.Length == 0) Commit(_data with { InstallationId = Guid.NewGuid().ToString("N") });
        return _data.InstallationId;
    }

    /// <summary>
    /// Awaited in CheckUpdatesAsync's finally block, so it never throws: any failure is only
    /// logged.
    /// </summary>
    private async Task ReportInstallationAsync()
    {
        try
        {
            var id = EnsureInstallationId();
            // Without a saved id there is nothing to identify this machine, so the report is
            // skipped quietly.
            if (id.Length == 0) return;
            // Closing the window cancels _lifetime and ends the request; the resulting exception
            // is caught and logged below like any other.
            await AppFeed.ReportInstallationAsync(id, _lifetime.Token);
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("安装上报失败", ex);
        }
    }

    private void ApplyRemoteFeatures()
    {
        // 没有下发开关时全部开启；资源库还要用户自己在设置里打开。
        var features = _remoteFeatures ?? new AppFeatures();
        // Both must hold: with the remote flag on but the user setting off, the navigation entry
        // stays hidden.
        var resources = features.ResourceBrowser && _data.EnableResourceBrowser;
        ResourcesNav.Visibility = resources ? Visibility.Visible : Visibility.Collapsed;
        // Leaving an open resources page depends only on the remote flag; the user setting on its
        // own only hides the navigation entry.
        if (!features.ResourceBrowser && ResourcesPage.Visibility == Visibility.Visible) ShowPage(HomePage, HomeNav);
        // ModpackCatalog 由紧随其后的 ApplyCatalog 应用：关闭时不列出推荐整合包。
    }

    private void ApplyCatalog(AppCatalog? catalog)
    {
        // Missing flags allow the modpack list, which matches the all-on default in
        // ApplyRemoteFeatures.
        var modpacksOn = _remoteFeatures?.ModpackCatalog ?? true;
        // A null catalog or a null list becomes an empty array, and null entries are dropped
        // before binding.
        var servers = (catalog?.Servers ?? []).Where(item => item is not null).ToArray();
        // With the flag off, the list is bound empty so the empty-state text below can explain
        // that it is not open yet.
        var modpacks = modpacksOn ? (catalog?.Modpacks ?? []).Where(item => item is not null).ToArray() : Array.Empty<AppModpack>();
        RecommendedServersList.ItemsSource = servers;
        RecommendedServersEmpty.Visibility = servers.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecommendedModpacksList.ItemsSource = modpacks;
        RecommendedModpacksEmpty.Text = modpacksOn ? "暂无推荐整合包。" : "推荐整合包暂未开放。";
        RecommendedModpacksEmpty.Visibility = modpacks.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // 两个列表都空时整张推荐卡片收起。
        RecommendedCard.Visibility = servers.Length + modpacks.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void CheckUpdatesClicked(object sender, RoutedEventArgs e)
    {
        Status("正在检查更新…");
        // A false result leaves the "checking" status in place until the error text replaces it.
        if (!await CheckUpdatesAsync())
        {
            Status("检查更新失败，请稍后重试。", true);
            return;
        }
        // After a successful check, a null _releaseDownload means there is no newer release;
        // otherwise the message reuses UpdateTitle's current text.
        Status(_releaseDownload is null ? $"当前已是最新版本（{AppFeed.Version}）。" : UpdateTitle.Text + "，可在主页下载新版本。");
    }

    private async void RefreshAnnouncementsClicked(object sender, RoutedEventArgs e)
    {
        Status("正在刷新公告…");
        var ok = await CheckUpdatesAsync();
        // The second argument marks the status as an error only when the refresh failed.
        Status(ok ? "公告已刷新。" : "刷新公告失败，请稍后重试。", !ok);
    }

    private void OpenReleaseClicked(object sender, RoutedEventArgs e)
    {
        // _releaseDownload 只在 CheckUpdatesAsync 校验为 HTTPS 地址后才设置。
        if (_releaseDownload is not { } uri) return;
        try
        {
            // UseShellExecute hands the URL to the system's default handler. The returned Process
            // may be null, and it is disposed at once because nothing waits on it.
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            Status("无法打开默认浏览器。", error: true);
        }
    }

    // 推荐服务器卡片的「加入」：把卡片的地址填进直连框，走直连启动的同一条路。
    private void JoinRecommendedServerClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AppServer server) return;
        // A null address becomes empty text, and QuickPlayClicked then treats it exactly like a
        // typed address.
        QuickPlayAddress.Text = server.Address ?? "";
        QuickPlayClicked(sender, e);
    }

    // ---- 社区评论 ----

    private void CommentsClicked(object sender, RoutedEventArgs e)
    {
        ShowPage(CommentsPage, CommentsNav);
        // 家长模式隐藏评论时 ShowPage 已转回主页。
        if (CommentsPage.Visibility != Visibility.Visible) return;
        // The collection is bound once and then changed in place, so later loads and posts appear
        // without rebinding.
        if (CommentsList.ItemsSource is null) CommentsList.ItemsSource = _comments;
        UpdateCommentControls();
        // Only the first visit loads; later visits show the kept list until the user refreshes.
        // The task is discarded because LoadCommentsAsync writes its own errors to
        // CommentsListStatus.
        if (!_commentsLoaded) _ = LoadCommentsAsync(more: false);
    }

    private async void RefreshCommentsClicked(object sender, RoutedEventArgs e) => await LoadCommentsAsync(more: false);

    private async void MoreCommentsClicked(object sender, RoutedEventArgs e) => await LoadCommentsAsync(more: true);

    /// <summary>
    /// Reads the newest page, or with more the page after _commentsNext. A refresh keeps this
    /// machine's own messages still under review, which the server does not list yet.
    /// </summary>
    private async Task LoadCommentsAsync(bool more)
    {
        // Skips while another load is running, so two pages are never merged at the same time, and
        // skips after the window is shutting down.
        if (_commentsLoading || _lifetime.IsCancellationRequested) return;
        // A null or empty continuation token means there is no next page.
        if (more && _commentsNext is not { Length: > 0 }) return;
        // Set before the first await, so a second click in the meantime hits the guard above.
        _commentsLoading = true;
        UpdateCommentControls();
        CommentsListStatus.Text = more ? "正在加载更多评论…" : "正在读取评论…";
        try
        {
            var page = await AppFeed.ReadCommentsAsync(more ? _commentsNext : null, _lifetime.Token);
            var items = page.Items.Where(item => item is not null).ToArray();
            if (!more)
            {
                // Example: a local message with id 7 that is still Pending survives a refresh,
                // unless the fresh page already contains id 7, in which case the server's copy
                // takes its place.
                var pending = _comments.Where(item => item.Pending && items.All(other => other.Id != item.Id)).ToArray();
                _comments.Clear();
                foreach (var item in pending) _comments.Add(item);
            }
            foreach (var item in items)
                if (_comments.All(other => other.Id != item.Id)) _comments.Add(item);
            // Only the latest page decides the next token; a null or empty value hides the more
            // button.
            _commentsNext = page.Next;
            // Every page overwrites the open state, so the most recent response decides whether
            // posting is allowed.
            _commentsOpen = page.Open;
            _commentsLoaded = true;
            CommentsListStatus.Text = _comments.Count == 0 ? "还没有评论，来发表第一条吧。" : "";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException)
        {
            CommentsListStatus.Text = (more ? "加载更多评论失败：" : "无法读取评论：") + ErrorText(ex);
        }
        finally
        {
            // Reset in finally so that a failed load never leaves the buttons disabled.
            _commentsLoading = false;
            UpdateCommentControls();
        }
    }

    private void UpdateCommentControls()
    {
        var sending = _commentSubmission is not null;
        RefreshCommentsButton.IsEnabled = !_commentsLoading;
        MoreCommentsButton.IsEnabled = !_commentsLoading;
        MoreCommentsButton.Visibility = _commentsNext is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        // An unknown (null) open state still allows posting; only an explicit false blocks it.
        PostCommentButton.IsEnabled = !sending && _commentsOpen != false;
        CancelCommentButton.Visibility = sending ? Visibility.Visible : Visibility.Collapsed;
        CommentDraft.IsReadOnly = sending;
        CommentsPostingNote.Text = _commentsOpen == false ? "评论区暂停发言，目前只能浏览。" : "评论公开可见，请文明发言。";
    }

    /// <summary>发言用的名字：正版角色、皮肤站角色或离线用户名；为空时列表显示为匿名玩家。</summary>
    private string CommentAuthor()
    {
        var launch = _data.Launch;
        // Falls back to an empty string, never null, when the signed-in profile has no name yet.
        return launch.Account switch
        {
            AccountMode.Microsoft => _userAccount.Identity?.Minecraft?.Name ?? "",
            AccountMode.Offline when _data.ThirdParty.HasProfile => _data.ThirdParty.ProfileName,
            _ => launch.OfflineName
        };
    }

    private async void PostCommentClicked(object sender, RoutedEventArgs e)
    {
        // Only one submission at a time; the field stays set until the finally block clears it.
        if (_commentSubmission is not null || _lifetime.IsCancellationRequested) return;
        if (_commentsOpen == false)
        {
            CommentDeliveryStatus.Text = "评论区暂停发言，目前只能浏览。";
            return;
        }
        // Trimmed so that a draft of only whitespace counts as empty and is not sent.
        var body = CommentDraft.Text.Trim();
        if (body.Length == 0)
        {
            CommentDeliveryStatus.Text = "请先写下评论内容。";
            return;
        }
        // Posting needs a saved id, which is created on first use if missing.
        var id = EnsureInstallationId();
        if (id.Length == 0)
        {
            CommentDeliveryStatus.Text = "无法保存安装标识，暂时不能发表评论。";
            return;
        }
        // Linked to _lifetime, so both the cancel button and closing the window stop the request.
        // The finally block clears the field before the using disposes the source, so
        // CancelCommentClicked never reaches a disposed one.
        using var submission = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _commentSubmission = submission;
        UpdateCommentControls();
        CommentDeliveryStatus.Text = "正在发送…";
        try
        {
            var message = await AppFeed.PostCommentAsync(id, CommentAuthor(), body, submission.Token);
            // Inserted at the top so the sender sees it at once; if it is pending,
            // LoadCommentsAsync keeps it across refreshes.
            _comments.Insert(0, message);
            CommentDraft.Clear();
            CommentsListStatus.Text = "";
            CommentDeliveryStatus.Text = message.Pending ? "已发送，审核通过后所有人可见。" : "评论已发表。";
        }
        catch (OperationCanceledException) when (submission.IsCancellationRequested)
        {
            CommentDeliveryStatus.Text = "已取消发送。";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException)
        {
            CommentDeliveryStatus.Text = "发送失败：" + ErrorText(ex);
        }
        finally
        {
            _commentSubmission = null;
            UpdateCommentControls();
        }
    }

    private void CancelCommentClicked(object sender, RoutedEventArgs e)
    {
        if (_commentSubmission is not { } submission) return;
        // Only requests the cancel; the awaiting PostCommentClicked writes the final status and
        // resets the controls.
        submission.Cancel();
        // Hidden at once so the button cannot be pressed again while the request winds down.
        CancelCommentButton.Visibility = Visibility.Collapsed;
        CommentDeliveryStatus.Text = "正在取消发送…";
    }

    private void SaveErrorReportingClicked(object sender, RoutedEventArgs e)
    {
        // 与 App.ReportError 读取的取值一致：ask / always / never。
        var mode = ErrorReportingMode.SelectedIndex switch { 1 => "always", 2 => "never", _ => "ask" };
        // The confirmation is shown only when the setting was actually saved.
        if (Commit(_data with { ErrorReporting = mode }))
            Status(mode switch { "always" => "出错时将自动发送错误报告。", "never" => "出错时不再发送错误报告。", _ => "出错时将询问是否发送错误报告。" });
    }
}
