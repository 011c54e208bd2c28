/*
 * View model for one Modrinth search result. Title comes from the hit, while Icon stays null until
 * SetIcon assigns it and raises PropertyChanged so the bound row redraws.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows.Media;

namespace IxmeTia;

/// <summary>
/// 资源页的一条 Modrinth 搜索结果；图标在列表显示后才载入，载入后通知列表刷新。
/// </summary>
internal sealed class ModrinthItem(ModrinthHit hit) : INotifyPropertyChanged
{
    /// <summary>按图标地址缓存已解码（已冻结）的图标，翻页和重搜时不再下载。</summary>
    public static readonly ConcurrentDictionary<string, ImageSource> IconCache = new(StringComparer.Ordinal);

    public ModrinthHit Hit { get; } = hit;
    public string Title => Hit.Title;
    public ImageSource? Icon { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The property is set before the notification, so a binding reacting to the event reads the
    /// new icon.
    /// </summary>
    public void SetIcon(ImageSource icon)
    {
        Icon = icon;
        PropertyChanged?.Invoke(this, new(nameof(Icon)));
    }
}
