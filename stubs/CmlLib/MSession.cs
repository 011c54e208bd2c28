// Stand-in for CmlLib.Core's MSession: the player's session that the game is started with.
using System.Security.Cryptography;
using System.Text;

namespace CmlLib.Core.Auth;

public class MSession
{
    public string? Username { get; set; }
    public string? UUID { get; set; }
    public string? AccessToken { get; set; }
    public string? UserType { get; set; }
    public string? Xuid { get; set; }

    // An offline player: the game's name-based UUID ("OfflinePlayer:" + name, MD5, version 3).
    public static MSession CreateOfflineSession(string username)
    {
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        hash[6] = (byte)(hash[6] & 0x0f | 0x30);
        hash[8] = (byte)(hash[8] & 0x3f | 0x80);
        return new MSession
        {
            Username = username,
            UUID = Convert.ToHexStringLower(hash),
            AccessToken = "access_token",
            UserType = "legacy",
            Xuid = ""
        };
    }
}
