using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace IxmeTia;

/// <summary>创建实例窗口：实例名 + 加载器（带真实版本列表）+ 启动即安装。</summary>
public partial class InstanceDialog : Window
{
    /// <summary>
    /// Fixed for the dialog's lifetime; every catalog query uses this version's Id.
    /// </summary>
    private readonly GameVersion _version;
    private string? _optifineJar;
    /// <summary>
    /// Only the latest catalog query is kept here so switching loaders can cancel the previous one.
    /// </summary>
    private CancellationTokenSource? _catalogRequest;

    internal GameInstance? Instance { get; private set; }

    /// <summary>用户选择「创建并安装」（创建后立即安装游戏）。</summary>
    internal bool InstallImmediately { get; private set; }

    internal InstanceDialog(GameVersion version)
        : this(version, false)
    {
    }

    /// <summary>配置皮肤时把可选组件收窄为可加 Mod 的加载器。</summary>
    internal InstanceDialog(GameVersion version, bool configureSkin)
    {
        _version = version;
        InitializeComponent();
        VersionText.Text = $"{version.Id}  ·  {version.TypeLabel}";
        NameInput.Text = $"Minecraft {version.Id}";
        // 默认组件顺序：原版 → Forge → NeoForge → Fabric → OptiFine。
        // 皮肤实例不提供原版，Fabric 排在首位。
        Choice[] choices =
        [
            .. configureSkin
                ? new[]
                {
                    new Choice(LoaderKind.Fabric, "Fabric"),
                    new Choice(LoaderKind.Forge, "Forge"),
                    new Choice(LoaderKind.NeoForge, "NeoForge")
                }
                : new[]
                {
                    new Choice(LoaderKind.Vanilla, "原版"),
                    new Choice(LoaderKind.Forge, "Forge"),
                    new Choice(LoaderKind.NeoForge, "NeoForge"),
                    new Choice(LoaderKind.Fabric, "Fabric"),
                    new Choice(LoaderKind.OptiFine, "OptiFine")
                }
        ];
        // Skin instances must support mods, so Vanilla and OptiFine are left out of the choices.
        if (configureSkin)
        {
            Title = "创建本地皮肤实例";
        }
        LoaderInput.ItemsSource = choices;
        // Selecting index 0 raises LoaderChanged during construction, so the first loader's
        // catalog starts loading immediately.
        LoaderInput.SelectedIndex = 0;
        Closed += (_, _) => _catalogRequest?.Cancel();
    }

    private void DialogLoaded(object sender, RoutedEventArgs e)
    {
        NameInput.Focus();
        NameInput.SelectAll();
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    private async void LoaderChanged(object sender, SelectionChangedEventArgs e)
    {
        // Cancel before any early return so a pending query for the previous loader never writes
        // its result over the new selection.
        _catalogRequest?.Cancel();
        // SelectionChanged can fire while InitializeComponent is still building the tree, before
        // ComponentPanel is assigned.
        if (ComponentPanel is null || LoaderInput.SelectedItem is not Choice choice)
        {
            return;
        }
        LoaderVersions.ItemsSource = null;
        DialogError.Text = "";
        // Vanilla has no loader versions, so the whole component panel is hidden for it.
        ComponentPanel.Visibility = choice.Kind == LoaderKind.Vanilla ? Visibility.Collapsed : Visibility.Visible;
        OptiFinePanel.Visibility = choice.Kind == LoaderKind.OptiFine ? Visibility.Visible : Visibility.Collapsed;
        if (choice.Kind == LoaderKind.Vanilla)
        {
            return;
        }
        using CancellationTokenSource request = new();
        _catalogRequest = request;
        LoaderStatus.Text = $"正在查询 {_version.Id} 对应的 {choice.Label} 版本…";
        try
        {
            LoaderVersion[] versions = await LoaderCatalog.LoadAsync(choice.Kind, _version.Id, request.Token);
            // The query may finish after a newer selection cancelled it; throwing here drops its
            // result into the silent cancellation catch.
            request.Token.ThrowIfCancellationRequested();
            LoaderVersions.ItemsSource = versions;
            LoaderVersions.SelectedIndex = versions.Length == 0 ? -1 : 0;
            LoaderStatus.Text = versions.Length == 0 ? $"暂无适用于 {_version.Id} 的 {choice.Label} 版本。" : $"可选版本 {versions.Length} 个";
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch
        {
            // Failures of a superseded query are swallowed so they do not overwrite the newer
            // query's status.
            if (!request.IsCancellationRequested)
            {
                LoaderStatus.Text = $"暂时无法读取 {choice.Label} 目录，可切换组件后重试。";
            }
        }
        finally
        {
            // Only clear the field if no newer query has replaced it; the using disposes this
            // source at method exit.
            if (ReferenceEquals(_catalogRequest, request))
            {
                _catalogRequest = null;
            }
        }
    }

    private void OpenOptiFineClicked(object sender, RoutedEventArgs e)
    {
        // Uses the selected version's own download page when it has one, otherwise the general
        // downloads page.
        string url = (LoaderVersions.SelectedItem as LoaderVersion)?.DownloadPage?.AbsoluteUri
                     ?? LoaderCatalog.OptiFineSite;
        try
        {
            using Process? opened = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            DialogError.Text = "无法打开 OptiFine 下载地址。";
        }
    }

    private void BrowseOptiFineClicked(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "选择从 OptiFine 官网下载的安装包",
            Filter = "Java 安装包|*.jar"
        };
        if (dialog.ShowDialog(this) == true)
        {
            _optifineJar = dialog.FileName;
            // Only the file name is shown; the full path is kept in _optifineJar.
            OptiFineFile.Text = System.IO.Path.GetFileName(dialog.FileName);
        }
    }

    private void CreateClicked(object sender, RoutedEventArgs e) => Complete(false);

    private void InstallClicked(object sender, RoutedEventArgs e) => Complete(true);

    /// <summary>
    /// Checks the name, the loader build and, for OptiFine, the chosen installer jar, then closes
    /// with the new instance; install asks the caller to install it at once.
    /// </summary>
    private void Complete(bool install)
    {
        string name = NameInput.Text.Trim();
        if (name.Length == 0)
        {
            DialogError.Text = "请填写实例名称。";
            return;
        }
        if (LoaderInput.SelectedItem is not Choice choice)
        {
            return;
        }
        LoaderVersion? build = LoaderVersions.SelectedItem as LoaderVersion;
        if (choice.Kind != LoaderKind.Vanilla && build is null)
        {
            DialogError.Text = $"请选择一个 {choice.Label} 版本；列表为空时可稍后重试或换用其他组件。";
            return;
        }
        if (choice.Kind == LoaderKind.OptiFine && _optifineJar is null)
        {
            DialogError.Text = "请先打开 OptiFine 下载页下载安装包，再点「选择安装包…」。";
            return;
        }
        Instance = new GameInstance
        {
            Id = Guid.NewGuid(),
            Name = name.Length > 48 ? name[..48] : name,
            Version = _version.Id,
            VersionType = _version.Type,
            Loader = choice.Kind,
            LoaderVersion = build?.Version ?? "",
            OptiFineInstaller = _optifineJar ?? ""
        };
        InstallImmediately = install;
        DialogResult = true;
    }

    private sealed record Choice(LoaderKind Kind, string Label);
}
