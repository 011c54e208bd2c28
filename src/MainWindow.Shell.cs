using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// SCAFFOLD: every member below is to be written for real.
public partial class MainWindow
{
    private void ApplySidebarCustomization() => throw new NotImplementedException();
    private void ApplySidebarMode(bool collapsed) => throw new NotImplementedException();
    private void ApplyHomeLayout() => throw new NotImplementedException();
    private Task ApplyAppearanceAsync() => throw new NotImplementedException();
    private static bool ValidHomeAddress(string address) => throw new NotImplementedException();
    private void HandleOnboardingAction(OnboardingAction action) => throw new NotImplementedException();
    private void CustomizeSidebarClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void CustomizeHomeLayoutClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void ResetLayoutClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenBackgroundFolderClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RefreshBackgroundClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenMusicFolderClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RefreshMusicClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenTitleFolderClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void BrowseHomeClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenOnboardingClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenHelpClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
}
