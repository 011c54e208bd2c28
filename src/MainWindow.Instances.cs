using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// SCAFFOLD: every member below is to be written for real.
public partial class MainWindow
{
    private bool IsGameDirectoryInUse(string directory) => throw new NotImplementedException();
    private void RefreshInstances() => throw new NotImplementedException();
    private bool ReplaceInstance(GameInstance instance) => throw new NotImplementedException();
    private string InstanceStatus(GameInstance instance) => throw new NotImplementedException();
    private Task RunGameAsync(GameInstance instance, bool launch = true, string? serverAddress = null, bool skipPreflight = false) => throw new NotImplementedException();
    private void CopyInstanceClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RemoveInstanceClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void SaveInstanceClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void ApplyInstanceSettingsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void BrowseInstanceJavaClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void DetectInstanceJavaClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void ChooseInstanceIconClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void ClearInstanceIconClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
}
