using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// SCAFFOLD: every member below is to be written for real.
public partial class MainWindow
{
    private void RetainWorldBackups(WorldInfo world, int retention) => throw new NotImplementedException();
    private void ReportCrashTelemetry(int exitCode, bool hasCrashReport) => throw new NotImplementedException();
    private void SaveWorldBackupClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void CreateSnapshotClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RestoreSnapshotClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenSnapshotsWindowClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void CrashReportsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void PackLogsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void ScreenshotsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenStorageClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenGraphicsProfileClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenAssistantClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
}
