/*
 * Values rise from Ok to Error, so comparisons and Max treat Error as the highest.
 */
namespace IxmeTia;

// 启动前自检一条提示的级别。
internal enum PreflightLevel
{
    Ok,
    Warning,
    Error
}
