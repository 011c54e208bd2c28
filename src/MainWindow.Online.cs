using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// SCAFFOLD: every member below is to be written for real.
public partial class MainWindow
{
    private Task ReportInstallationAsync() => throw new NotImplementedException();
    private void ApplyRemoteFeatures() => throw new NotImplementedException();
    private void ApplyCatalog(AppCatalog? catalog) => throw new NotImplementedException();
    private Task DownloadModpackAsync(AppModpack modpack, string path, CancellationToken token) => throw new NotImplementedException();
    private void CheckUpdatesClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RefreshAnnouncementsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenReleaseClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void JoinRecommendedServerClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void CommentsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RefreshCommentsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void MoreCommentsClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void PostCommentClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void CancelCommentClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void SaveErrorReportingClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
}
