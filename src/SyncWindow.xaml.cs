/*
 * Uploads the local global settings under a sync code, lists the stored versions for that code and
 * restores a chosen one. Settings are read through the load delegate. A restore writes them back
 * only through the commit delegate, after which the optional callback refreshes the host. Upload
 * and restore share a busy flag with the version refresh, which upload awaits at its end. A
 * cancellation source, cancelled on close, goes to every network call.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

/// <summary>Uploads this device's global preferences under a sync code and restores stored versions.</summary>
public partial class SyncWindow : Window
{
    /// <summary>
    /// Called fresh for each upload and restore, so the current local state is the one captured or
    /// merged into.
    /// </summary>
    private readonly Func<LauncherData> _load;
    /// <summary>
    /// Persists restored settings and reports success; a false result ends the restore before the
    /// callback runs.
    /// </summary>
    private readonly Func<LauncherData, bool> _commit;
    private readonly Action? _onRestored;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _busy;

    internal SyncWindow(Func<LauncherData> load, Func<LauncherData, bool> commit, Action? onRestored = null)
    {
        InitializeComponent();
        _load = load;
        _commit = commit;
        _onRestored = onRestored;
        VersionList.ItemsSource = Versions;
        Closed += (_, _) => _lifetime.Cancel();
        var saved = CloudSync.LoadCode(out var decryptFailed);
        if (saved.Length > 0) CodeBox.Text = saved;
        else if (decryptFailed) StatusText.Text = "本机保存的同步码无法解密（可能换了 Windows 用户或文件损坏），请重新输入或生成同步码。";
        // Skipping the refresh after a decryption failure keeps that message visible, because the
        // refresh always overwrites the status text.
        if (saved.Length > 0 || !decryptFailed) _ = RefreshVersionsAsync();
    }

    public ObservableCollection<SyncVersion> Versions { get; } = new();
    private string Code => CodeBox.Text.Trim();

    private async Task RefreshVersionsAsync()
    {
        // Unlike upload and restore, the refresh does not return early when the flag is set, so an
        // upload can await it at its end.
        if (Code.Length < 8)
        {
            StatusText.Text = "请输入或生成同步码（8–64 位字母/数字/下划线/短横线）。";
            return;
        }
        // An upload or restore that holds the flag keeps it; this refresh clears only its own.
        bool owner = !_busy;
        _busy = true;
        StatusText.Text = "正在读取云端版本…";
        try
        {
            var list = await CloudSyncApi.ListAsync(Code, _lifetime.Token);
            // The list is cleared only after the call succeeds, so a failed read leaves the
            // previous versions on screen.
            Versions.Clear();
            foreach (var version in list?.Versions ?? Array.Empty<AppSyncVersion>())
                Versions.Add(new SyncVersion(version.Id, version.Label, version.At, version.Bytes));
            LatestText.Text = list?.Latest is { } latest
                ? $"最新云端版本：{latest.Label} · {latest.At.LocalDateTime:yyyy-MM-dd HH:mm}"
                : "云端还没有该同步码的配置";
            StatusText.Text = Versions.Count == 0 ? "先点「上传当前配置」创建第一个版本。" : "";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException)
        {
            StatusText.Text = "读取失败：" + ex.Message;
        }
        finally { if (owner) _busy = false; }
    }

    private void GenerateClicked(object sender, RoutedEventArgs e)
    {
        CodeBox.Text = CloudSync.CreateCode();
        // The new code is saved locally right away, before any upload uses it.
        CloudSync.SaveCode(CodeBox.Text);
        StatusText.Text = "已生成新同步码，请在其他设备输入同一个同步码。";
        _ = RefreshVersionsAsync();
    }

    private async void UploadClicked(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (Code.Length < 8) { StatusText.Text = "同步码至少 8 位。"; return; }
        // Saving before the upload keeps a typed code even if the upload then fails.
        CloudSync.SaveCode(Code);
        _busy = true;
        StatusText.Text = "正在上传当前配置…";
        try
        {
            var json = CloudSync.Serialize(CloudSync.Capture(_load()));
            var label = $"同步 · {DateTime.Now:MM-dd HH:mm}";
            var pushed = await CloudSyncApi.PushAsync(Code, label, json, _lifetime.Token);
            // A null response still counts as success; only the message that shows the size needs
            // the returned version.
            StatusText.Text = pushed is null ? "上传完成。" : $"已上传「{pushed.Label}」（{FormatSize(pushed.Bytes)}）。";
            // This runs while this method holds the flag, so the refresh leaves clearing it to the
            // finally below.
            await RefreshVersionsAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException)
        {
            StatusText.Text = "上传失败：" + ex.Message;
        }
        finally { _busy = false; }
    }

    private async void RestoreLatestClicked(object sender, RoutedEventArgs e)
    {
        if (Versions.Count == 0) { StatusText.Text = "云端还没有可恢复的版本。"; return; }
        // Takes the first entry, in the order the service listed the versions.
        await RestoreAsync(Versions[0]);
    }

    private async void RestoreOneClicked(object sender, RoutedEventArgs e)
    {
        // The button's data context carries the SyncVersion of its row.
        if (sender is FrameworkElement { DataContext: SyncVersion version }) await RestoreAsync(version);
    }

    private async Task RestoreAsync(SyncVersion version)
    {
        if (_busy) return;
        var answer = MessageBox.Show(this,
            $"恢复云端版本「{version.Label}」（{version.At.LocalDateTime:yyyy-MM-dd HH:mm}）？\n" +
            "会覆盖本机的外观、下载源、启动默认值、备份与侧边栏设置，不影响实例文件与账号凭据。",
            "跨设备同步", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        _busy = true;
        StatusText.Text = "正在下载并应用配置…";
        try
        {
            var payload = CloudSync.Parse(await CloudSyncApi.FetchAsync(Code, version.Id, _lifetime.Token));
            if (payload is null) { StatusText.Text = "云端配置格式无法解析。"; return; }
            // Remote settings are applied on top of freshly loaded local data, and nothing is kept
            // unless commit succeeds.
            if (!_commit(CloudSync.Apply(_load(), payload))) { StatusText.Text = "保存本地配置失败。"; return; }
            StatusText.Text = "已恢复并刷新界面，部分设置重启后完全生效。";
            // A failing refresh callback is only logged, because the settings are already
            // committed and the restore still counts as done.
            try { _onRestored?.Invoke(); }
            catch (Exception refreshError) { LauncherDiagnostics.Write("云同步恢复后刷新界面回调失败", refreshError); }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException)
        {
            StatusText.Text = "恢复失败：" + ex.Message;
        }
        finally { _busy = false; }
    }

    private async void RefreshClicked(object sender, RoutedEventArgs e) => await RefreshVersionsAsync();

    /// <summary>
    /// For example, 1536 gives "1.5 KB", 2048 gives "2 KB", and 1023 stays "1023 B".
    /// </summary>
    private static string FormatSize(int bytes) => bytes >= 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes} B";
    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
