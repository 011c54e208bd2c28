/*
 * A window that runs the mod audit for one game directory, shows the findings and quarantined
 * jars, and wires each row's buttons to quarantine, report or restore. The constructor shows the
 * advisory and Java rules from the optional AppSecurity object, then starts a scan. Every
 * successful quarantine or restore refreshes the quarantine list and starts a fresh scan. _busy
 * keeps scans from overlapping, and _lifetime is cancelled when the window closes, ending any scan
 * or report still running.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

public partial class SecurityWindow : Window
{
    private readonly string _gameDirectory;
    private readonly string _installationId;
    private readonly AppSecurity? _security;
    /// <summary>
    /// While a scan runs, a further scan request is ignored, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cancelled by the Closed handler; its token is passed to both the scan and the report upload.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    internal SecurityWindow(string instanceName, string gameDirectory, string installationId, AppSecurity? security)
    {
        InitializeComponent();
        InstanceText.Text = "· " + instanceName;
        _gameDirectory = gameDirectory;
        _installationId = installationId;
        _security = security;
        Closed += (_, _) => _lifetime.Cancel();

        // The advisory line is hidden when the text is missing or blank.
        AdvisoryText.Visibility = string.IsNullOrWhiteSpace(security?.Advisory) ? Visibility.Collapsed : Visibility.Visible;
        AdvisoryText.Text = security?.Advisory ?? "";
        // Each rule shows its title, followed by its detail after a full-width colon when a detail
        // is present.
        JavaRuleList.ItemsSource = (security?.JavaRules ?? [])
            .Select(rule => string.IsNullOrWhiteSpace(rule.Detail) ? rule.Title : rule.Title + "：" + rule.Detail)
            .ToArray();
        _ = ScanAsync();
    }

    private async Task ScanAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        StatusText.Text = "正在核对模组来源…";
        try
        {
            // The progress callback posts through the Dispatcher, so each message is applied on
            // the UI thread whichever thread raises it.
            var findings = await SecurityAudit.ScanAsync(_gameDirectory, _security,
                message => Dispatcher.BeginInvoke(() => StatusText.Text = message),
                _lifetime.Token);
            FindingList.ItemsSource = findings;
            EmptyText.Visibility = findings.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var known = findings.Count(item => item.Trust == JarTrust.Known);
            var unknown = findings.Count(item => item.Trust == JarTrust.Unknown);
            var blocked = findings.Count(item => item.Trust == JarTrust.Blocked);
            // The closing hint checks blocked first, then unknown; for example, 3 known, 1 unknown
            // and 0 blocked ends with the unknown-source hint.
            SummaryText.Text = $"共 {findings.Length} 个模组：已核验 {known} · 未知来源 {unknown} · 危险 {blocked}" +
                (blocked > 0 ? "。危险文件请立即隔离。" : unknown > 0 ? "。未知来源可结合下载渠道判断。" : "。");
            StatusText.Text = $"扫描完成（{findings.Length} 个文件）。";
            RefreshQuarantine();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            // A cancellation caused by closing the window also lands here, so it ends as a status
            // message instead of an exception.
            StatusText.Text = "扫描失败：" + exception.Message;
        }
        finally
        {
            // Reset in finally so that a failed scan does not block every later rescan.
            _busy = false;
        }
    }

    private void RefreshQuarantine()
    {
        var entries = SecurityAudit.ListQuarantine(_gameDirectory);
        QuarantineList.ItemsSource = entries;
        QuarantineEmptyText.Visibility = entries.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RescanClicked(object sender, RoutedEventArgs e) => _ = ScanAsync();

    private void QuarantineClicked(object sender, RoutedEventArgs e)
    {
        // The buttons are templated per row, so the finding comes from the sender's DataContext;
        // any other sender is ignored.
        if (sender is not FrameworkElement { DataContext: JarFinding finding })
        {
            return;
        }

        var answer = MessageBox.Show(this, $"把「{finding.FileName}」移入隔离区？\n\n文件不会被删除，可随时在下方隔离区恢复。", "隔离可疑模组",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // This call throws IOException when the index write fails after the jar has been moved
            // back, and that message reaches the status line through the catch below.
            var entry = SecurityAudit.Quarantine(_gameDirectory, finding);
            StatusText.Text = "已隔离：" + entry.FileName;
            RefreshQuarantine();
            // A rescan follows so that the moved jar drops out of the findings.
            _ = ScanAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "隔离失败：" + exception.Message;
        }
    }

    private async void ReportClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: JarFinding finding })
        {
            return;
        }

        // The identifier must be exactly 32 characters long before the user is even asked to
        // confirm.
        if (_installationId.Length != 32)
        {
            StatusText.Text = "安装标识无效，无法举报。";
            return;
        }

        var answer = MessageBox.Show(this, $"举报「{finding.FileName}」为可疑模组？\n会上传文件名、SHA-1 与来源状态到 api.launcher.example，不会上传文件本体。", "举报可疑模组",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Only metadata is sent: name, hash, source and trust label are folded into one
            // context string.
            var context = $"可疑模组 {finding.FileName} SHA-1={finding.Sha1} 来源={finding.Source} 状态={finding.TrustLabel}";
            var accepted = await AppFeed.ReportLauncherErrorAsync(_installationId, context, "", _lifetime.Token, "jar");
            // A false result means the call finished but the report was not accepted.
            StatusText.Text = accepted ? "已提交举报，感谢反馈。" : "举报失败，请稍后重试。";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            StatusText.Text = "举报失败：" + exception.Message;
        }
    }

    private void RestoreClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: QuarantineEntry entry })
        {
            return;
        }

        // Restore reports failure through its return value and message, so no catch is needed
        // here, and on failure both lists are left as they are.
        if (SecurityAudit.Restore(_gameDirectory, entry, out var message))
        {
            StatusText.Text = message;
            RefreshQuarantine();
            _ = ScanAsync();
        }
        else
        {
            StatusText.Text = message;
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
