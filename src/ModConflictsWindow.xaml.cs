/*
 * Hosts the conflict pre-scan in a window. The constructor starts a scan, and ScanAsync runs
 * ModConflictScan.Analyze on the thread pool, then projects the returned issues into Rows, which
 * the list binds to. The latest report is kept so Copy can put its text on the clipboard. The busy
 * flag and the disabled Refresh button keep scans from overlapping, and closing the window cancels
 * the shared token source.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;

namespace IxmeTia;

/// <summary>
/// Mod 冲突预扫描窗口——列出在启动前发现的依赖与加载器问题。
///
/// 扫描在后台线程进行（<see cref="ModConflictScan.Analyze"/> 只读 mods 目录），报告经
/// await 回到界面线程。窗口不直接依赖账号或任何品牌资料，只需要实例名、目录与加载器种类。
/// </summary>
public partial class ModConflictsWindow : Window
{
    private readonly string _gameDirectory;
    private readonly string _loaderKind;
    /// <summary>
    /// Cancelled when the window closes; its token is passed to Task.Run.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set and checked only on the UI thread before the first await, so a plain bool is enough to
    /// turn away a second scan.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays null until a scan completes, and Copy does nothing while it is null.
    /// </summary>
    private ConflictScanReport? _report;

    internal ModConflictsWindow(string instanceName, string gameDirectory, string loaderKind)
    {
        InitializeComponent();

        _gameDirectory = gameDirectory;
        _loaderKind = loaderKind;
        InstanceNameText.Text = "· " + instanceName;
        ConflictList.ItemsSource = Rows;
        Closed += (_, _) => _lifetime.Cancel();

        // The scan is fire-and-forget, since ScanAsync catches its expected exceptions and reports
        // them through StatusText.
        _ = ScanAsync();
    }

    /// <summary>界面行的数据源。</summary>
    public ObservableCollection<ConflictRow> Rows { get; } = [];

    private async Task ScanAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        RefreshButton.IsEnabled = false;
        StatusText.Text = "正在扫描 mods 目录…";

        try
        {
            // 扫描本身是同步 I/O，放到线程池；结果在界面线程投影到行模型。
            var report = await Task.Run(
                () => ModConflictScan.Analyze(_gameDirectory, _loaderKind),
                _lifetime.Token);

            // The rows are changed after the await, back on the UI thread, because a WPF list
            // bound to an ObservableCollection does not accept changes from other threads.
            Rows.Clear();
            foreach (var issue in report.Issues)
            {
                Rows.Add(new ConflictRow(issue));
            }

            SummaryText.Text = report.Summary;
            _report = report;
            // Copy is enabled only when the report has issues.
            CopyButton.IsEnabled = report.Issues.Length > 0;
            StatusText.Text = report.Issues.Length == 0
                ? "未发现静态冲突，可以放心启动。"
                : "发现冲突时建议先处理，再启动游戏。";
        }
        catch (OperationCanceledException)
        {
            // 窗口已关闭。
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusText.Text = "扫描失败：" + error.Message;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so Refresh is never left disabled.
            _busy = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private void RefreshClicked(object sender, RoutedEventArgs e) => _ = ScanAsync();

    private void OpenModsClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell has something to open even for a fresh
            // instance. UseShellExecute hands the folder path to the shell rather than starting it
            // as a program.
            Directory.CreateDirectory(Path.Combine(_gameDirectory, "mods"));
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(_gameDirectory, "mods"),
                    UseShellExecute = true,
                });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            StatusText.Text = "打开目录失败：" + error.Message;
        }
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The copied report is the last scan's own, with its mod count and time.
            if (_report is null) return;
            Clipboard.SetText(ModConflictScan.Describe(_report));
            StatusText.Text = "扫描结果已复制到剪贴板。";
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.ExternalException)
        {
            // 剪贴板被其它程序占用时 SetText 会抛 COM 异常，记一行状态即可。
            StatusText.Text = "复制失败，请重试。";
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>列表里的一行（绑定到 <see cref="ConflictIssue"/>）。</summary>
    public sealed class ConflictRow
    {
        public ConflictRow(ConflictIssue issue) => Issue = issue;

        /// <summary>对应的领域对象。</summary>
        public ConflictIssue Issue { get; }

        /// <summary>级别徽标文字。</summary>
        public string LevelText => Issue.LevelText;

        /// <summary>级别徽标颜色。</summary>
        public Brush LevelBrush => Issue.Level switch
        {
            ConflictLevel.Warning => new SolidColorBrush(Color.FromRgb(232, 196, 122)),
            ConflictLevel.Error => new SolidColorBrush(Color.FromRgb(255, 153, 164)),
            _ => new SolidColorBrush(Color.FromRgb(163, 177, 165)),
        };

        /// <summary>问题标题。</summary>
        public string Title => Issue.Title;

        /// <summary>问题详情。</summary>
        public string Detail => Issue.Detail;

        /// <summary>涉及的文件（没有则空）。</summary>
        public string FileText => Issue.FileText.Length == 0 ? "" : "文件：" + Issue.FileText;
    }
}
