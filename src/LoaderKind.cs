namespace IxmeTia;

// 实例的加载器；Vanilla 与 None 同为原版。
internal enum LoaderKind
{
    None,
    Vanilla = None,
    Fabric,
    Forge,
    NeoForge,
    OptiFine
}
