/*
 * Shows the crash reports of one game instance and helps the user act on them. RefreshReports
 * fills the picker, and each selection runs ReportSelected, which parses the file into _current
 * and fills the text fields, diagnosis and suspect list. The copy, upload, disable, open-file and
 * snapshot handlers then work from _current or _gameDirectory, and most return early when these
 * are missing or empty. Redact removes IP-like and user-folder text before a report is uploaded to
 * mclo.gs. Status and failures are reported through ViewerStatus rather than thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

/// <summary>本地崩溃报告查看器：解析真实崩溃堆栈、诊断近似 Mod 冲突、求助辅助。
/// 全部离线进行；上传是显式操作，且会移除 IP 与用户目录。</summary>
public partial class CrashReportWindow : Window
{
    /// <summary>
    /// Instance root used for listing reports, matching mods and snapshots; the disable and
    /// snapshot handlers do nothing when it is an empty string.
    /// </summary>
    private readonly string _gameDirectory;
    /// <summary>
    /// Parsed report currently shown, or null when none is selected or parsing failed; the copy,
    /// upload and open handlers return early on null.
    /// </summary>
    private CrashReportInfo? _current;

    internal CrashReportWindow(string gameDirectory)
    {
        _gameDirectory = gameDirectory;
        InitializeComponent();
        RefreshReports();
    }

    private void RefreshReports()
    {
        string[] paths = CrashAnalyzer.ListReports(_gameDirectory);
        // The old selection's path is read before ItemsSource is replaced, so the same report can
        // be reselected in the new list.
        string? selected = (ReportPicker.SelectedItem as ReportEntry)?.Path;
        ReportPicker.ItemsSource = paths.Select(path => new ReportEntry(path)).ToArray();
        // Reselects the entry with the same path, otherwise falls back to the first report;
        // ReportSelected renders whichever entry ends up selected.
        ReportPicker.SelectedItem = (ReportPicker.ItemsSource as ReportEntry[])?.FirstOrDefault(entry => entry.Path == selected)
                                    ?? (ReportPicker.ItemsSource as ReportEntry[])?.FirstOrDefault();
        // With no reports at all, every field is cleared and _current is reset so that nothing
        // from a previous report stays on screen.
        if (ReportPicker.SelectedItem is null)
        {
            _current = null;
            ReportDescription.Text = "暂无崩溃报告";
            ReportTime.Text = "";
            MainException.Text = "";
            RootCauseText.Visibility = Visibility.Collapsed;
            AdviceList.ItemsSource = null;
            DiagnosisTitle.Text = "";
            StackText.Text = "";
            SuspectPanel.Visibility = Visibility.Collapsed;
            ViewerStatus.Text = "此实例还没有崩溃报告。游戏异常退出后会自动生成。";
        }
    }

    private void ReportSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ReportPicker.SelectedItem is not ReportEntry entry) return;
        _current = CrashAnalyzer.Parse(entry.Path);
        if (_current is null)
        {
            ViewerStatus.Text = "无法读取此崩溃报告。";
            return;
        }
        ReportDescription.Text = _current.Description;
        ReportTime.Text = $"报告时间 {_current.WrittenAt.LocalDateTime:yyyy-MM-dd HH:mm:ss}  ·  {entry.Path}";
        MainException.Text = _current.MainException;
        RootCauseText.Text = _current.RootCause ?? "";
        RootCauseText.Visibility = _current.RootCause is null ? Visibility.Collapsed : Visibility.Visible;
        StackText.Text = string.Join(Environment.NewLine, _current.StackLines);

        // A null diagnosis shows the fallback title and leaves the advice list empty.
        CrashSuggestion? suggestion = CrashAnalyzer.Diagnose(_current);
        DiagnosisTitle.Text = suggestion?.Title ?? "无法解读";
        AdviceList.ItemsSource = suggestion?.Advice;

        string[] suspects = CrashAnalyzer.SuspectMods(_current, _gameDirectory);
        SuspectList.ItemsSource = suspects;
        // The suspect panel and the disable button both depend on there being at least one
        // installed mod ID found in the report.
        SuspectPanel.Visibility = suspects.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DisableSuspectsButton.IsEnabled = suspects.Length > 0;
        ViewerStatus.Text = suspects.Length > 0
            ? $"报告中有 {suspects.Length} 个已安装 Mod 的 ID 出现，可能与此崩溃相关。"
            : "未在报告中找到与已安装 Mod ID 直接相关的线索。";
    }

    private void DisableSuspectsClicked(object sender, RoutedEventArgs e)
    {
        if (_current is null || _gameDirectory.Length == 0) return;
        // Suspects are recomputed at click time, so the list matches the mod folder as it is now
        // and not as it was when the report was opened.
        string[] suspects = CrashAnalyzer.SuspectMods(_current, _gameDirectory);
        if (suspects.Length == 0)
        {
            ViewerStatus.Text = "没有可禁用的疑似 Mod。";
            return;
        }
        // The dialog lists at most 10 IDs; for example, 13 suspects show the first 10 followed by
        // an ellipsis line.
        var answer = MessageBox.Show(this,
            "将禁用以下疑似相关 Mod：\n" + string.Join("\n", suspects.Take(10))
            + (suspects.Length > 10 ? "\n…" : "")
            + "\n\n禁用后重新启动游戏验证；如已恢复，可在 Mod 管理页重新启用。是否继续？",
            "禁用疑似 Mod", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;

        var localMods = new LocalMods(_gameDirectory);
        int disabled = 0;
        var failed = new System.Collections.Generic.List<string>();
        // Only active mods with a non-empty ID are matched, and IDs are compared
        // case-insensitively, so mods that are already disabled are neither touched nor counted.
        foreach (LocalMod mod in localMods.Read(false).Where(mod => mod.Active
                                                                    && mod.Id is { Length: > 0 } id
                                                                    && suspects.Contains(id, StringComparer.OrdinalIgnoreCase)))
        {
            // IO and access errors are recorded by file name and the loop goes on; any other
            // exception escapes the handler.
            try { localMods.SetEnabled(mod, false); disabled++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(mod.FileName);
            }
        }
        // The failure count is only reported when at least one mod was disabled; if none were, the
        // single fallback message covers both cases.
        ViewerStatus.Text = disabled > 0
            ? $"已禁用 {disabled} 个疑似 Mod{(failed.Count > 0 ? $"，{failed.Count} 个失败" : "")}。重启游戏验证是否恢复。"
            : "没有找到对应的 Mod 文件（可能 Mod 目录不可写）。";
    }

    private async void SnapshotClicked(object sender, RoutedEventArgs e)
    {
        if (_gameDirectory.Length == 0) return;
        SnapshotButton.IsEnabled = false;
        ViewerStatus.Text = "正在创建快照…";
        try
        {
            // Runs on a worker thread so the window stays responsive; progress is ignored and the
            // work cannot be cancelled.
            InstanceSnapshot snapshot = await Task.Run(() =>
                InstanceSnapshots.Create(_gameDirectory, _ => { }, CancellationToken.None));
            ViewerStatus.Text = $"已创建快照 {snapshot.FileName}（{snapshot.Size}），可在实例页「恢复快照」回滚。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ViewerStatus.Text = "创建快照失败：" + ex.Message;
        }
        finally { SnapshotButton.IsEnabled = true; }
    }

    private void CopySummaryClicked(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        var builder = new StringBuilder();
        builder.AppendLine($"方境崩溃报告摘要：{Path.GetFileName(_current.FilePath)}");
        builder.AppendLine($"描述：{_current.Description}");
        builder.AppendLine($"主要异常：{_current.MainException}");
        if (_current.RootCause is not null) builder.AppendLine($"根因：{_current.RootCause}");
        CrashSuggestion? suggestion = CrashAnalyzer.Diagnose(_current);
        if (suggestion is not null)
        {
            builder.AppendLine($"诊断：{suggestion.Title}");
            foreach (string advice in suggestion.Advice) builder.AppendLine($"  · {advice}");
        }
        string[] suspects = CrashAnalyzer.SuspectMods(_current, _gameDirectory);
        if (suspects.Length > 0) builder.AppendLine("疑似相关 Mod：" + string.Join("、", suspects));
        if (_current.StackLines.Length > 0)
        {
            builder.AppendLine("关键堆栈：");
            // Only the first 12 stack lines go into the summary to keep it short enough to paste.
            foreach (string line in _current.StackLines.Take(12)) builder.AppendLine(line);
        }
        try
        {
            // Clipboard access can fail when another process holds it, which surfaces as an
            // ExternalException.
            Clipboard.SetText(builder.ToString());
            ViewerStatus.Text = "已复制关键信息，可直接粘贴给他人求助。";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            ViewerStatus.Text = "复制失败，请重试。";
        }
    }

    private async void UploadMclogsClicked(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        var answer = MessageBox.Show(this,
            "将把这份崩溃报告上传到第三方日志服务 mclo.gs（运营方 Aternos GmbH，德国）。\n"
            + "上传前会移除 IP 地址与用户目录路径，内容最多保留 90 天。是否继续？",
            "上传崩溃报告", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        UploadMclogsButton.IsEnabled = false;
        ViewerStatus.Text = "正在上传到 mclo.gs…";
        try
        {
            var info = new FileInfo(_current.FilePath);
            // The size is checked before reading: the limit is 2 × 1024 × 1024 = 2,097,152 bytes.
            // The early return still passes through finally, so the button is enabled again.
            if (info.Length > 2 * 1024 * 1024)
            {
                ViewerStatus.Text = "报告超过 2 MB，未上传。请用「复制关键信息」手动求助。";
                return;
            }
            string content = Redact(await File.ReadAllTextAsync(_current.FilePath));
            // The 30-second timeout surfaces as a TaskCanceledException, which the catch below
            // turns into a failure message.
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(30);
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["content"] = content,
                ["source"] = "IxmeTia/" + AppFeed.Version
            });
            using HttpResponseMessage response = await http.PostAsync("https://api.mclo.gs/1/log", form);
            // A non-success status throws HttpRequestException and is reported like a network
            // failure.
            response.EnsureSuccessStatusCode();
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            string? url = document.RootElement.TryGetProperty("url", out JsonElement el) ? el.GetString() : null;
            // A response without a usable url is turned into InvalidDataException so that it ends
            // in the same failure message.
            if (string.IsNullOrWhiteSpace(url)) throw new InvalidDataException("服务没有返回链接。");
            try
            {
                Clipboard.SetText(url);
                ViewerStatus.Text = "已上传并复制链接：" + url;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                ViewerStatus.Text = "已上传，复制链接失败，请手动复制：" + url;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidDataException)
        {
            // Only the first line of the exception message is shown, keeping the status text to a
            // single line.
            ViewerStatus.Text = "上传失败，可改用「复制关键信息」。" + ex.Message.Split('\r', '\n')[0];
        }
        finally { UploadMclogsButton.IsEnabled = true; }
    }

    /// <summary>脱敏：移除 IP 与用户目录。</summary>
    internal static string Redact(string text)
    {
        text = Regex.Replace(text, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "<ip>");
        // Needs at least four colon-separated hex groups, so "a1:b2:c3:d4" style text matches while
        // a "12:34:56" time stamp does not.
        text = Regex.Replace(text, @"\b(?:[0-9a-fA-F]{1,4}:){3,7}[0-9a-fA-F]{1,4}\b", "<ip>");
        // Everything from the drive letter to the next whitespace or quote is replaced; for
        // example, C:\Users\name\mods\a.jar becomes <user-path>, not just the user name.
        text = Regex.Replace(text, @"[A-Za-z]:[\\/]Users[\\/][^\s""']*", "<user-path>");
        return text;
    }

    private void OpenFileClicked(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        // Explorer's /select option opens the folder with the report highlighted, and the quotes
        // keep paths with spaces intact; any failure only sets the status text.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo("explorer.exe",
                "/select,\"" + _current.FilePath + "\"") { UseShellExecute = false });
        }
        catch (Exception)
        {
            ViewerStatus.Text = "无法打开文件位置。";
        }
    }

    private void RefreshClicked(object sender, RoutedEventArgs e) => RefreshReports();

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>下拉项里的报告；ComboBox 主文本要一行简短名称。</summary>
    internal sealed record ReportEntry(string Path)
    {
        /// <summary>
        /// Fully qualified because the record's own Path property hides System.IO.Path inside the
        /// record.
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(Path);
        /// <summary>
        /// The combo box displays ToString, so each entry shows only its file name.
        /// </summary>
        public override string ToString() => FileName;
    }
}
