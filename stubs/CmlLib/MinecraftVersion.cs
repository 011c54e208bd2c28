// Stands in for CmlLib.Core's version model: a version JSON merged with the versions it inherits
// from (inheritsFrom), with its libraries filtered by their OS rules.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CmlLib.Core;

/// <summary>A library file of a version: Path is relative to the libraries folder.</summary>
public sealed record LibraryFile(string Name, string Path, string Url, string? Sha1, long Size, bool Native, JsonObject? Extract)
{
    /// <summary>group:artifact[:classifier], to keep one build of a library when a child and its parent both list it.</summary>
    public string Key
    {
        get
        {
            var parts = Name.Split('@')[0].Split(':');
            return parts.Length > 3 ? $"{parts[0]}:{parts[1]}:{parts[3]}" : parts.Length > 1 ? $"{parts[0]}:{parts[1]}" : Name;
        }
    }
}

public sealed class MinecraftVersion
{
    /// <param name="chain">The version's JSON first, then each JSON it inherits from, each with its folder's id.</param>
    internal MinecraftVersion(string id, IReadOnlyList<JsonObject> chain)
    {
        Id = id;
        string? First(string key) => chain.Select(json => Json.Str(json, key)).FirstOrDefault(value => value is not null);
        JsonObject? FirstObject(Func<JsonObject, JsonNode?> pick) => chain.Select(pick).OfType<JsonObject>().FirstOrDefault();

        Type = First("type") ?? "release";
        MainClass = First("mainClass") ?? throw new InvalidDataException($"版本 {id} 缺少 mainClass。");
        JarId = Json.Str(chain[0], "jar") ?? id;
        var withClient = chain.FirstOrDefault(json => json["downloads"]?["client"] is JsonObject);
        ClientDownload = withClient?["downloads"]?["client"] as JsonObject;
        ClientId = Json.Str(withClient, "id");
        AssetIndex = FirstObject(json => json["assetIndex"]);
        AssetsId = Json.Str(AssetIndex, "id") ?? First("assets") ?? "legacy";
        Logging = FirstObject(json => json["logging"]?["client"]);
        var java = FirstObject(json => json["javaVersion"]);
        JavaComponent = Json.Str(java, "component");
        JavaMajor = java is null ? null : (int)Json.Long(java, "majorVersion");
        // A child's minecraftArguments replace its parent's; argument lists add up, parents first.
        LegacyArguments = First("minecraftArguments");
        GameArguments = [.. chain.Reverse().SelectMany(json => json["arguments"]?["game"] as JsonArray ?? []).OfType<JsonNode>()];
        JvmArguments = [.. chain.Reverse().SelectMany(json => json["arguments"]?["jvm"] as JsonArray ?? []).OfType<JsonNode>()];
        Libraries = [.. chain.SelectMany(json => json["libraries"] as JsonArray ?? []).OfType<JsonObject>()];
    }

    public string Id { get; }
    public string Type { get; }
    public string MainClass { get; }
    /// <summary>The version folder whose jar the game starts from ("jar" in the JSON, else the version itself).</summary>
    public string JarId { get; }
    /// <summary>The version that carries the client download, usually the vanilla one at the root.</summary>
    public string? ClientId { get; }
    public JsonObject? ClientDownload { get; }
    public JsonObject? AssetIndex { get; }
    public string AssetsId { get; }
    public JsonObject? Logging { get; }
    public string? JavaComponent { get; }
    public int? JavaMajor { get; }
    public string? LegacyArguments { get; }
    public IReadOnlyList<JsonNode> GameArguments { get; }
    public IReadOnlyList<JsonNode> JvmArguments { get; }
    public IReadOnlyList<JsonObject> Libraries { get; }

    /// <summary>The library files this machine needs: artifacts and, for older versions, native jars to extract.</summary>
    public IEnumerable<LibraryFile> GetLibraries()
    {
        foreach (var library in Libraries)
        {
            string? name = Json.Str(library, "name");
            // Old Forge profiles mark server-only libraries with clientreq false.
            if (name is null || !Rules.Allowed(library["rules"]) || library["clientreq"] is JsonValue required && !required.GetValue<bool>())
                continue;
            var downloads = library["downloads"] as JsonObject;
            if (library["natives"] is JsonObject natives)
            {
                if (Json.Str(natives, Rules.OsName) is { } classifier)
                {
                    classifier = classifier.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
                    yield return ToFile(name + ":" + classifier, downloads?["classifiers"]?[classifier] as JsonObject, library, true);
                }
                if (downloads?["artifact"] is JsonObject nativeArtifact)
                    yield return ToFile(name, nativeArtifact, library, false);
                continue;
            }
            yield return ToFile(name, downloads?["artifact"] as JsonObject, library, false);
        }
    }

    private static LibraryFile ToFile(string name, JsonObject? download, JsonObject library, bool native)
    {
        string path = Json.Str(download, "path") ?? MavenPath(name);
        // Without a downloads entry the library comes from its "url" repository, else Mojang's.
        string url = download is not null
            ? Json.Str(download, "url") ?? ""
            : (Json.Str(library, "url") is { } repository ? repository.TrimEnd('/') + "/" : "https://libraries.minecraft.net/") + path;
        string? sha1 = Json.Str(download, "sha1") ?? Json.Str(library, "sha1");
        long size = download is not null ? Json.Long(download, "size") : Json.Long(library, "size");
        return new LibraryFile(name, path, url, sha1, size, native, library["extract"] as JsonObject);
    }

    /// <summary>group:artifact:version[:classifier][@ext] to group/path/artifact/version/artifact-version[-classifier].ext</summary>
    public static string MavenPath(string name)
    {
        string extension = "jar";
        int at = name.IndexOf('@');
        if (at >= 0)
        {
            extension = name[(at + 1)..];
            name = name[..at];
        }
        var parts = name.Split(':');
        if (parts.Length < 3)
            throw new InvalidDataException("无法识别的库名：" + name);
        string file = $"{parts[1]}-{parts[2]}{(parts.Length > 3 ? "-" + parts[3] : "")}.{extension}";
        return string.Join('/', [.. parts[0].Split('.'), parts[1], parts[2], file]);
    }
}

/// <summary>The "rules" of a version JSON: the last matching rule decides; no rules means allowed.</summary>
internal static class Rules
{
    public static string OsName => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    private static string Arch => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X86 => "x86",
        Architecture.Arm64 => "arm64",
        Architecture.Arm => "arm",
        _ => "x64"
    };

    public static bool Allowed(JsonNode? rules, IReadOnlySet<string>? features = null)
    {
        if (rules is not JsonArray list || list.Count == 0)
            return true;
        bool allowed = false;
        foreach (var rule in list.OfType<JsonObject>())
        {
            if (Matches(rule, features))
                allowed = Json.Str(rule, "action") == "allow";
        }
        return allowed;
    }

    private static bool Matches(JsonObject rule, IReadOnlySet<string>? features)
    {
        if (rule["os"] is JsonObject os)
        {
            if (Json.Str(os, "name") is { } name && name != OsName) return false;
            if (Json.Str(os, "arch") is { } arch && arch != Arch) return false;
            if (Json.Str(os, "version") is { } version && !Regex.IsMatch(Environment.OSVersion.Version.ToString(), version)) return false;
        }
        if (rule["features"] is JsonObject wanted)
        {
            foreach (var (feature, value) in wanted)
            {
                bool on = value is JsonValue flag && flag.TryGetValue(out bool set) && set;
                if ((features?.Contains(feature) ?? false) != on) return false;
            }
        }
        return true;
    }
}
