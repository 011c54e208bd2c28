/*
 * Shows a yearly play report in a window. The year picker lists the current year and the four
 * before it, newest first. Choosing a year builds a report with PlayStats.Build, stores it, and
 * renders summaries, badges, monthly bars, top instances, recent sessions and a share card. The
 * monthly bar widths depend on MonthList's measured width, so resizing recomputes them from the
 * stored report. The share card can be rendered to a PNG under the launcher's share folder and
 * then opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxmeTia;

public partial class PlayStatsWindow : Window
{
    /// <summary>
    /// Holds the last rendered report; UpdateMonthRows returns early while it is still null.
    /// </summary>
    private PlayReport _report = null!;

    // 月度图的标题 / 时长描述列的固定宽度，其余宽度交给进度条。
    private const double MonthLabelWidth = 46;
    private const double MonthDetailWidth = 110;
    // 进度条面板实测前的兜底宽度。
    private const double FallbackBarAreaWidth = 380;
    /// <summary>
    /// A value of -1 means no width has been measured yet, so the first comparison in
    /// UpdateMonthRows never matches it.
    /// </summary>
    private double _barAreaWidth = -1;

    internal PlayStatsWindow()
    {
        InitializeComponent();
        // Range yields the five years oldest first, and Reverse puts the current year at index 0.
        var years = Enumerable.Range(DateTime.Now.Year - 4, 5).Reverse().ToArray();
        YearSelect.ItemsSource = years;
        YearSelect.SelectedIndex = 0;
    }

    private void YearChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections that are not an int, such as a null selection.
        if (YearSelect.SelectedItem is not int year) return;
        _report = PlayStats.Build(year);
        Render(_report);
    }

    private void Render(PlayReport report)
    {
        // Follows the same rule as FormatMinutes: 59 shows as 59 分钟, and 90 shows as 1.5 小时.
        TotalMinutesText.Text = report.TotalMinutes >= 60
            ? $"{report.TotalMinutes / 60.0:0.#} 小时"
            : $"{report.TotalMinutes} 分钟";
        LaunchCountText.Text = $"{report.Launches} 次";
        // Zero launches shows a dash instead of dividing by zero; for example, 95 minutes over 2
        // launches gives 47.5.
        AverageText.Text = report.Launches == 0
            ? "—"
            : $"{(double)report.TotalMinutes / report.Launches:0.#} 分钟";
        CrashText.Text = $"{report.Crashes} 次";
        AllTimeText.Text = $"累计：{FormatMinutes(report.AllTimeMinutes)} · 共启动 {report.AllTimeLaunches} 次";

        BadgeList.ItemsSource = report.Badges.Select(badge => new { Value = badge.Title, Description = badge.Detail }).ToArray();

        // 月度柱状图：进度条宽度由实测的面板宽度现算，跟随窗口自适应。
        UpdateMonthRows(force: true);

        TopInstanceList.ItemsSource = report.TopInstances.Length == 0
            ? new[] { "暂无记录" }
            : report.TopInstances.Select(item => $"{item.Name} · {FormatMinutes(item.Minutes)} · {item.Launches} 次").ToArray();

        RecentList.ItemsSource = report.Recent.Length == 0
            ? new[] { "暂无记录" }
            : report.Recent.Select(session => $"{session.StartedAt.LocalDateTime:MM-dd HH:mm} · {session.InstanceName} · {FormatMinutes(session.Minutes)}" + (session.Crash ? " · 崩溃" : "")).ToArray();

        ShareYearText.Text = $"{report.Year} 年度报告";
        ShareMinutesText.Text = FormatMinutes(report.TotalMinutes);
        var topName = report.TopInstances.Length > 0 ? report.TopInstances[0].Name : "暂无记录";
        // Reuses AverageText.Text, so it must run after the average is set above.
        ShareDetailText.Text = $"启动 {report.Launches} 次 · 平均 {AverageText.Text} · 崩溃 {report.Crashes} 次\n最常玩：{topName}";
        ShareFooterText.Text = "方境 IxmeTia · 数据仅保存在本机";
    }

    /// <summary>
    /// 按当前可用宽度重排月度柱状图每行的进度条长度，使最长一月恰好填满进度条面板。
    /// </summary>
    private void UpdateMonthRows(bool force = false)
    {
        if (_report == null) return;
        // 先读本次实测宽度，仅在可用宽度真正变化时才重建条目。
        var barArea = MonthList.ActualWidth - MonthLabelWidth - MonthDetailWidth;
        // Before layout, ActualWidth is 0, so 0 - 46 - 110 is negative and the 380 fallback is
        // used.
        if (barArea <= 40) barArea = FallbackBarAreaWidth;
        // A rebuild is skipped when the width moved less than half a pixel and rows already exist;
        // Render passes force so a new report always rebuilds.
        if (!force && Math.Abs(barArea - _barAreaWidth) < 0.5 && MonthList.ItemsSource != null) return;
        _barAreaWidth = barArea;
        // If every month is zero, the value == 0 branch below means this maximum is never used as
        // a divisor.
        var maxMonthly = _report.MonthlyMinutes.Max();
        MonthList.ItemsSource = Enumerable.Range(0, 12).Select(month =>
        {
            var value = _report.MonthlyMinutes[month];
            // Scaled to the busiest month, e.g. 380 width, 120 of 300 minutes gives 152; nonzero
            // bars are kept at least 2 wide, and a month without play draws no bar.
            var width = value == 0 ? 0 : Math.Max(2, barArea * value / maxMonthly);
            return new MonthRow($"{month + 1} 月", $"{FormatMinutes(value)} · {_report.MonthlyLaunches[month]} 次", width);
        }).ToArray();
    }

    /// <summary>
    /// Resizes call without force, so only a real width change rebuilds the rows.
    /// </summary>
    private void MonthListSizeChanged(object sender, SizeChangedEventArgs e) => UpdateMonthRows();

    /// <summary>月度柱状图的一行：月份标签、时长描述与进度条宽度。</summary>
    internal sealed record MonthRow(string Month, string Detail, double BarWidth);

    private void SaveCardClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Lays out the card at its own fixed Width and Height, so the bitmap captures it at
            // that size; 96 DPI maps one unit to one pixel.
            ShareCard.Measure(new Size(ShareCard.Width, ShareCard.Height));
            ShareCard.Arrange(new Rect(0, 0, ShareCard.Width, ShareCard.Height));
            ShareCard.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)ShareCard.Width, (int)ShareCard.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(ShareCard);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            var folder = Path.Combine(LauncherData.Root, "share");
            Directory.CreateDirectory(folder);
            // The file is named per year, and File.Create overwrites an earlier card for the same
            // year.
            var file = Path.Combine(folder, $"play-report-{_report.Year}.png");
            using (var stream = File.Create(file))
                encoder.Save(stream);
            StatusText.Text = "分享卡片已保存：" + file;
            OpenLocation(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            StatusText.Text = "保存失败：" + ex.Message;
        }
    }

    private void OpenLocation(string path)
    {
        // Opens the PNG with the shell's default handler; launch failures are ignored because the
        // status line already shows the path.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    private static string FormatMinutes(int minutes)
        => minutes < 60 ? $"{minutes} 分钟" : $"{minutes / 60.0:0.#} 小时";

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
