using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfGrid = System.Windows.Controls.Grid;

namespace IxmeTia;

/// <summary>内部助手的动作回调。</summary>
internal sealed record AssistantActions(
    Action OpenPreflight,
    Action OpenConflictScan,
    Action OpenCrashReports,
    Action OpenGraphicsProfile,
    Action CreateSafetySnapshot,
    Action OpenGuardian);
