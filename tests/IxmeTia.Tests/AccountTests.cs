using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace IxmeTia.Tests;

// Accounts, the offline skin, the skin library.
public class AccountTests
{
    [Fact]
    public void ThirdPartyProfileBecomesTheGameSession()
    {
        var auth = new ThirdPartyAuth
        {
            Enabled = true, ApiRoot = "https://skin.example/api/yggdrasil/", ProfileUuid = new string('a', 32),
            ProfileName = "Alex", AccessTokenEncrypted = "not base64!"
        };
        Assert.True(auth.HasProfile);
        var session = auth.ToSession();
        // A token that cannot be decrypted is sent as empty, never as the stored ciphertext.
        Assert.Equal(("Alex", new string('a', 32), "mojang", ""), (session.Username, session.UUID, session.UserType, session.AccessToken));
        Assert.False((auth with { ProfileUuid = "a-b" }).HasProfile);
        Assert.False((auth with { Enabled = false }).HasProfile);
    }

    [Fact]
    public void UnreadableMicrosoftSessionLeavesNoAccount()
    {
        var account = new UserAccount();
        // Empty, not base64, and base64 that DPAPI refuses (or cannot run, off Windows).
        foreach (string text in new[] { "", "garbage!", Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")) })
        {
            account.ImportSession(text);
            Assert.Null(account.Identity);
            Assert.Null(account.GetGameSession());
            Assert.Null(account.ExportSession());
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("http://skin.example")]
    [InlineData("https://user:secret@skin.example")]
    public async Task YggdrasilServerAddressIsRefusedBeforeAnyRequest(string input)
        => await Assert.ThrowsAsync<InvalidDataException>(() => YggdrasilClient.ResolveAsync(input, CancellationToken.None));

    [Fact]
    public async Task OfflineSkinSetupReusesTheInstalledLoaderAndWritesItsSources()
    {
        string game = TestData.NewFolder();
        Directory.CreateDirectory(Path.Combine(game, "mods"));
        File.WriteAllText(Path.Combine(game, "mods", "CustomSkinLoader_Fabric-14.24.jar.disabled"), "jar");
        var instance = new GameInstance { Id = Guid.NewGuid(), Name = "skin", Version = "1.21.1", Loader = LoaderKind.Fabric };

        await OfflineSkinSetup.InstallAsync(instance, game, "Steve", null, CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(game, "mods", "CustomSkinLoader_Fabric-14.24.jar")));
        string extra = Path.Combine(game, "CustomSkinLoader", "ExtraList");
        Assert.True(File.Exists(Path.Combine(extra, "IxmeTiaSkinSite.json")));
        // No skin given: no local source.
        Assert.False(File.Exists(Path.Combine(extra, "IxmeTiaLocalSkin.json")));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            OfflineSkinSetup.InstallAsync(instance, game, "../Steve", null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            OfflineSkinSetup.InstallAsync(instance with { Loader = LoaderKind.None }, game, "Steve", null, CancellationToken.None));
    }

    [Fact]
    public async Task OnlyAPngOfASkinSizeCountsAsASkin()
    {
        string folder = TestData.NewFolder();
        string Write(string name, byte[] data)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }
        Assert.True(OfflineSkinSetup.IsSkinPng(Write("steve.png", Png(64, 64))));
        Assert.True(OfflineSkinSetup.IsSkinPng(Write("legacy.png", Png(128, 64))));
        Assert.False(OfflineSkinSetup.IsSkinPng(Write("odd.png", Png(100, 100))));
        Assert.False(OfflineSkinSetup.IsSkinPng(Write("page.png", Encoding.UTF8.GetBytes("<html>not found</html>"))));

        // The library's download refuses a plain-http address before any request.
        string destination = Path.Combine(folder, "skins", "a.png");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            AppFeed.DownloadSkinAsync("http://skins.example/a.png", destination, CancellationToken.None));
        Assert.False(File.Exists(destination));
    }

    // A real RGBA PNG of the given size, built by hand (zlib pixel data, CRC-checked chunks).
    private static byte[] Png(int width, int height)
    {
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR", header);
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            for (int row = 0; row < height; row++) zlib.Write(new byte[1 + width * 4]);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        var field = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(field, data.Length);
        png.Write(field);
        png.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (byte value in body)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320 & (0u - (crc & 1)));
        }
        BinaryPrimitives.WriteUInt32BigEndian(field, ~crc);
        png.Write(field);
    }
}
