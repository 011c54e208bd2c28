using System.Security.Cryptography;
using System.Text;

namespace IxmeTia;

/// <summary>
/// 按当前 Windows 用户加密的短文本（令牌、密钥）：ProtectedData 之上的 Base64。
/// 坏的 Base64 抛 FormatException，别的用户或损坏的密文抛 CryptographicException。
/// </summary>
internal static class Dpapi
{
    public static string Protect(string text)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string protectedText)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
}
