/*
 * Shows a breakdown of the launcher data folder's disk use and runs an optional cleanup. Opening
 * the window starts a scan, and the refresh button repeats it. The clean action deletes files
 * through StorageAudit on a worker thread and then rescans. A busy flag stops a scan and a cleanup
 * from overlapping, and one cancellation source, cancelled when the window closes, is passed to
 * every scan and cleanup.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

/// <summary>Shows how much space the launcher data uses and offers a safe cleanup.</summary>
public partial class StorageWindow : Window
{
    /// <summary>
    /// Cancelled by the Closed handler. A cancellation then lands in the scan or cleanup catch
    /// block as an error status.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set while a scan or cleanup runs; both entry points return early while it is set.
    /// </summary>
    private bool _busy;

    internal StorageWindow()
    {
        InitializeComponent();
        RootText.Text = LauncherData.Root;
        Closed += (_, _) => _lifetime.Cancel();
        _ = ScanAsync();
    }

    private async Task ScanAsync()
    {
        if (_busy) return;
        _busy = true;
        RefreshButton.IsEnabled = false;
        StatusText.Text = "正在统计占用…";
        try
        {
            // Progress messages are posted through the dispatcher, so the status text is changed
            // only on the UI thread, whatever thread reports them.
            var report = await StorageAudit.ScanAsync(message => Dispatcher.BeginInvoke(() => StatusText.Text = message), _lifetime.Token);
            TotalText.Text = "总占用 " + StorageReport.Size(report.TotalBytes);
            CleanableText.Text = "可安全清理约 " + StorageReport.Size(report.CleanableBytes) + "（下载缓存 / 过期日志与分享图 / 旧排查报告）";
            CategoryList.ItemsSource = report.Entries.Select(entry => new EntryRow(entry.Label, entry.Detail, StorageReport.Size(entry.Bytes))).ToArray();
            InstanceList.ItemsSource = report.Instances.Select(entry => new InstanceRow(entry.Label, entry.Detail, StorageReport.Size(entry.Bytes))).ToArray();
            var suggestions = report.Suggestions.ToList();
            suggestions.AddRange(report.DuplicateJars.Select(item => "重复模组：" + item));
            // With no suggestions and no duplicate mods, the list shows a single reassurance line
            // instead of staying empty.
            SuggestionList.ItemsSource = suggestions.Count == 0 ? new[] { "空间使用正常，暂无清理建议。" } : suggestions;
            SuggestionTitle.Text = "清理建议";
            StatusText.Text = "统计完成。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            StatusText.Text = "统计失败：" + ex.Message;
        }
        finally
        {
            // Cleared in finally so that a failed or cancelled scan does not leave the window
            // locked.
            _busy = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private void RefreshClicked(object sender, RoutedEventArgs e) => _ = ScanAsync();
    private void OpenRootClicked(object sender, RoutedEventArgs e) => OpenLocation(LauncherData.Root);

    private async void CleanClicked(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var answer = MessageBox.Show(this, "安全清理会删除：下载缓存、30 天前的分享卡片、7 天前的排查报告与游戏日志。\n\n不会删除实例、存档、Mod、快照或存档备份。是否继续？", "安全清理", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer != MessageBoxResult.Yes) return;
        _busy = true;
        CleanButton.IsEnabled = false;
        StatusText.Text = "正在清理…";
        try
        {
            // CleanSafe runs on the thread pool to keep the window responsive. Passing the
            // lifetime token to Task.Run also stops the task from starting if the window has
            // already closed.
            var result = await Task.Run(() => StorageAudit.CleanSafe(message => Dispatcher.BeginInvoke(() => StatusText.Text = message), _lifetime.Token), _lifetime.Token);
            StatusText.Text = result.FilesDeleted == 0 ? "没有需要清理的文件。" : $"已清理 {result.FilesDeleted} 个文件，释放 {StorageReport.Size(result.Freed)}。";
            // ScanAsync returns at once while the flag is set, so the flag must be cleared first,
            // or the totals would not be refreshed after cleaning.
            _busy = false;
            await ScanAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            StatusText.Text = "清理失败：" + ex.Message;
        }
        finally
        {
            _busy = false;
            CleanButton.IsEnabled = true;
        }
    }

    private void OpenLocation(string path)
    {
        try
        {
            // If the shell cannot open the path, the exception is swallowed and the click does
            // nothing.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    internal sealed record EntryRow(string Label, string Detail, string SizeLabel);
    internal sealed record InstanceRow(string Label, string Detail, string SizeLabel);
}
