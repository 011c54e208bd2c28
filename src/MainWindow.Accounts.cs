using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// SCAFFOLD: every member below is to be written for real.
public partial class MainWindow
{
    private void RefreshThirdPartyControls() => throw new NotImplementedException();
    private void LoadOfflineSkinPreview() => throw new NotImplementedException();
    private bool ChooseOfflineSkin() => throw new NotImplementedException();
    private void ThirdPartyEnabledChanged(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void BrowseOfflineSkinClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void ClearOfflineSkinClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void PreviewOfflineSkinClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void SkinsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RefreshSkinsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void ThirdPartyServerPresetChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException();
}
