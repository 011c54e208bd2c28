/*
 * Name passes through from the wrapped AppSkin; its other fields are reached through Skin.
 */
namespace IxmeTia;

/// <summary>皮肤库的一项：启动器后台给出的皮肤，模板显示名称与说明。</summary>
internal sealed record SkinEntry(AppSkin Skin)
{
    public string Name => Skin.Name;
}
