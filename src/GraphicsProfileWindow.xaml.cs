using System.IO;
using System.Windows;

namespace IxmeTia;

/// <summary>画质方案窗口：读本机硬件 -> 出推荐 + 兼容模式 -> 写进实例 options.txt。</summary>
public partial class GraphicsProfileWindow : Window
{
    private readonly string _gameDirectory;
    private readonly GameInstance _instance;
    private readonly Func<bool>? _isGameRunning;
    private readonly System.Windows.Threading.DispatcherTimer _policyTimer;
    private bool _blocked;
    private GraphicsPlan? _plan;

    internal GraphicsProfileWindow(GameInstance instance, string gameDirectory,
        Func<bool>? isGameRunning = null, Func<bool>? downloadsAllowed = null)
    {
        InitializeComponent();
        _instance = instance;
        _gameDirectory = gameDirectory;
        _isGameRunning = isGameRunning;
        InstanceNameText.Text = "· " + instance.Name;
        // Polls every 2 seconds, so the buttons can lag a change in the game's state by up to that
        // long.
        _policyTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _policyTimer.Tick += (_, _) => RunPolicyCheck();
        // Stopping on Closed keeps the timer from touching the window after it has closed.
        Closed += (_, _) => _policyTimer.Stop();
        Load();
        // Load runs first so _plan is set before the buttons' enabled state is decided.
        ApplyPolicyState(announce: true);
        _policyTimer.Start();
    }

    private void RunPolicyCheck()
    {
        try
        {
            ApplyPolicyState(announce: false);
        }
        catch (Exception ex)
        {
            // A failed poll is logged and the previous button state stays until the next tick.
            LauncherDiagnostics.Write("画质方案窗口刷新游戏运行状态失败", ex);
        }
    }

    private bool GameRunningNow()
    {
        try
        {
            return _isGameRunning?.Invoke() ?? false;
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("画质方案窗口读取游戏运行状态失败", ex);
            // A failing check counts as "not running", which leaves the apply buttons enabled.
            return false;
        }
    }

    private void RefreshPolicyState()
    {
        _blocked = GameRunningNow();
        // Both buttons stay disabled while hardware reading has failed and no plan exists.
        var enabled = !_blocked && _plan is not null;
        ApplyButton.IsEnabled = enabled;
        CompatButton.IsEnabled = enabled;
    }

    private void ApplyPolicyState(bool announce)
    {
        var previous = _blocked;
        RefreshPolicyState();
        if (_blocked)
        {
            // The message is rewritten only when the text differs, so a tick does not reset
            // identical text.
            if (announce || StatusText.Text != "请先退出游戏后再修改游戏文件。")
            {
                StatusText.Text = "请先退出游戏后再修改游戏文件。";
            }
        }
        else if (previous)
        {
            StatusText.Text = "游戏已退出，现在可以应用画质方案。";
        }
    }

    private void Load()
    {
        try
        {
            var hardware = PerformanceProfile.Read();
            _plan = GraphicsProfile.Build(hardware, _instance);
            HardwareText.Text = $"显卡：{hardware.GpuText}\n处理器：{hardware.Cpu}\n内存：{hardware.Ram}";
            TierText.Text = _plan.TierText;
            SummaryText.Text = _plan.Summary;
            RecommendList.ItemsSource = new[]
            {
                $"渲染距离：{_plan.Settings.RenderDistance}（模拟距离 {_plan.Settings.SimulationDistance}）",
                $"帧率上限：{_plan.Settings.MaxFps}，垂直同步：{(_plan.Settings.Vsync ? "开" : "关")}",
                "画质：" + _plan.Settings.GraphicsModeText + "，平滑光照：" + (_plan.Settings.SmoothLighting ? "开" : "关"),
                $"粒子：{_plan.Settings.ParticlesText}，云：{(_plan.Settings.RenderClouds ? "开" : "关")}，实体阴影：{(_plan.Settings.EntityShadows ? "开" : "关")}",
                "光影建议：" + _plan.ShaderAdvice,
                "超分建议：" + _plan.UpscaleAdvice,
                "兼容模式：" + _plan.CompatSummary,
            };
            NotesText.Text = string.Join("\n", _plan.Notes.Select(note => "· " + note));
            RefreshPolicyState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusText.Text = "读取硬件信息失败：" + ex.Message;
        }
    }

    private void ApplyRecommendedClicked(object sender, RoutedEventArgs e)
    {
        if (_plan is null) return;
        Apply(_plan.Settings, "推荐方案");
    }

    private void ApplyCompatClicked(object sender, RoutedEventArgs e)
    {
        if (_plan is null) return;
        Apply(_plan.CompatSettings, "兼容模式");
    }

    private void Apply(GraphicsSettings settings, string label)
    {
        // Re-checks right before writing because the last poll may be up to 2 seconds old.
        RefreshPolicyState();
        if (_blocked)
        {
            StatusText.Text = "请先退出游戏后再修改游戏文件。";
            return;
        }
        try
        {
            // 写进实例 options.txt，游戏下次启动即读到
            var file = GraphicsProfile.Apply(_gameDirectory, settings);
            StatusText.Text = $"已应用{label}到 {Path.GetFileName(file)}（原文件已备份为 options.txt.ixmetia-backup），重启游戏后生效。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "应用失败：" + ex.Message;
        }
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        if (_plan is null) return;
        try
        {
            System.Windows.Clipboard.SetText(GraphicsProfile.Describe(_plan));
            StatusText.Text = "画质方案已复制到剪贴板。";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            StatusText.Text = "复制失败，请重试。";
        }
    }

    private void OpenFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _gameDirectory,
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            StatusText.Text = "打开目录失败：" + ex.Message;
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
