/*
 * None is the zero value, so a suggestion with no action set defaults to it.
 */
namespace IxmeTia;

// 性能处方一条建议可执行的动作。
internal enum PerfAction
{
    None,
    AdjustMemory,
    GpuPreference,
    ApplyJvm,
    InstallMods,
    OpenJavaSettings,
    OpenMods
}
