/*
 * Decides whether mirror downloads are allowed. IsMainlandChina makes a heuristic region guess
 * from the local time zone and the Windows user geo ID, and Evaluate combines that guess with the
 * download permission and the user's mode setting.
 */
using System;
using System.Runtime.InteropServices;

namespace IxmeTia;

/// <summary>
/// 区域策略：根据用户设置与下载许可，决定是否允许镜像下载。
/// </summary>
internal static class RegionPolicy
{
    private const int GeoClassNation = 16;
    private const int ChinaGeoId = 45; // Microsoft Win32 国家标识符：中国

    /// <summary>
    /// If kernel32 cannot be loaded, the resulting DllNotFoundException is caught in
    /// IsMainlandChina.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int GetUserGeoID(int geoClass);

    /// <summary>
    /// 判定当前地区是不是「疑似中国大陆」。
    ///
    /// 只能把时区 + 地区标识联合起来作为提示性判断，不能当强身份校验。
    /// 时区可被手动修改，因此这个返回值只用于默认偏好。
    /// </summary>
    public static bool IsMainlandChina()
    {
        try
        {
            TimeZoneInfo zone = TimeZoneInfo.Local;
            // A matching zone id returns true without the native call. Because && short-circuits,
            // the geo ID is queried only for a UTC+8 zone without daylight saving.
            if (zone.Id.Equals("China Standard Time", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // UTC+8 且不实行夏令时，再看地区标识。
            if (zone.BaseUtcOffset == TimeSpan.FromHours(8)
                && !zone.SupportsDaylightSavingTime
                && GetUserGeoID(GeoClassNation) == ChinaGeoId)
            {
                return true;
            }
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException
            or InvalidTimeZoneException
            or DllNotFoundException)
        {
        }

        // An unmatched zone or any handled exception ends here as false.
        return false;
    }

    /// <summary>
    /// 综合下载许可与设置开关，得出当前是否该允许镜像下载。
    /// 任一方为否，结果就是否。
    /// </summary>
    public static bool Evaluate(bool mainland, DownloadRegionMode mode, bool allowDownload)
    {
        // A false allowDownload returns false before the mode is considered. For modes other than
        // the two forced ones, the result is the inverse of mainland, so mainland true gives
        // false.
        return allowDownload && mode switch
        {
            DownloadRegionMode.AlwaysAllow => true,
            DownloadRegionMode.AlwaysBlock => false,
            _ => !mainland,
        };
    }
}
