/*
 * Unknown sorts below every known tier when values are compared.
 */
namespace IxmeTia;

// 显卡档位；按从低到高排列，便于取最高档。
internal enum GpuTier
{
    Unknown,
    Integrated,
    Low,
    Mid,
    High
}
