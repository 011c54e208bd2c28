/*
 * Upgradeable is 0 and Unknown is 3, so an ascending sort lists Unknown last.
 */
namespace IxmeTia;

// 升级雷达一行的结论；按此顺序排序。
public enum RadarStatus
{
    Upgradeable,
    Compatible,
    Unsupported,
    Unknown
}
