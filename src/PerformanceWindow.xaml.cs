/*
 * Shows the hardware summary and the advice list for one instance, relying on two caller-supplied
 * delegates. The check delegate produces the items, and the apply delegate carries one out. Every
 * apply, rescan or bulk optimisation re-runs the check, so the list shows the new state.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

/// <summary>性能助手窗口（核查 + 优化 + 优化模组）。</summary>
public partial class PerformanceWindow : Window
{
    private readonly Func<PerfItem[]> _check;
    private readonly Action<PerfItem> _apply;

    internal PerformanceWindow(string instanceName, HardwareInfo hardware, Func<PerfItem[]> check, Action<PerfItem> apply)
    {
        InitializeComponent();
        InstanceText.Text = "· " + instanceName;
        _check = check;
        _apply = apply;
        var gpuLine = $"显卡：{hardware.GpuText}";
        // A driver line appears only when the first adapter has a driver string; it then lists
        // every adapter's driver in order, empty ones included.
        if (hardware.Gpus.Length > 0 && hardware.Gpus[0].Driver.Length > 0)
        {
            gpuLine += "\n驱动：" + string.Join(" / ", hardware.Gpus.Select(gpu => gpu.Driver));
        }
        HardwareText.Text = $"CPU：{hardware.Cpu}\n内存：{hardware.Ram}\n{gpuLine}\n系统：{hardware.Os}";
        Refresh();
    }

    internal void Refresh()
    {
        PerfList.ItemsSource = _check().ToArray();
    }

    private void ApplyClicked(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its PerfItem as DataContext; items with no action are ignored.
        if (((FrameworkElement)sender).DataContext is PerfItem item && item.Action != PerfAction.None)
        {
            _apply(item);
            Refresh();
        }
    }

    private void RescanClicked(object sender, RoutedEventArgs e) => Refresh();

    private void OptimizeAllClicked(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this,
            "一键优化会：① 把实例内存调整为推荐值；② 为 Java 写入独显高性能首选项；③ 应用 JVM 处方。\n\n不安装任何模组。是否继续？",
            "一键优化", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        // Applies only memory, GPU-preference and JVM items, so no mods are installed, as the
        // dialog says. The list is materialised from one fresh check before any item is applied.
        foreach (var item in _check().Where(item => item.Action is PerfAction.AdjustMemory or PerfAction.GpuPreference or PerfAction.ApplyJvm).ToArray())
        {
            _apply(item);
        }
        Refresh();
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
