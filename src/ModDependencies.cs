/*
 * Reads loader metadata from mod jars and checks the active mods of a game directory for duplicate
 * ids and unmet dependencies. ReadDetails opens a jar and uses the first metadata file it finds,
 * in the order fabric.mod.json, quilt.mod.json, neoforge.mods.toml, mods.toml, mcmod.info. It
 * hands that file to the JSON branch, the line-based ReadToml or ReadMcmodInfo. A jar that fails
 * to open or parse yields a record with a null id and loader "unknown". Analyze makes two passes
 * over the active mods: the first collects every id and provided id, and the second tests each
 * declared dependency against that set and the Builtin list.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace IxmeTia;

/// <summary>
/// 依赖关系分析与元数据读取
/// </summary>
internal static class ModDependencies
{
    /// <summary>
    /// Ids that Analyze never reports as missing: the game, Java and the loaders. The comparer is
    /// case-insensitive, so "Minecraft" matches as well.
    /// </summary>
    private static readonly HashSet<string> Builtin = new(StringComparer.OrdinalIgnoreCase)
    {
        "minecraft", "java", "fabricloader", "fabric-loader",
        "quilt_loader", "quilted_fabric_loader", "forge", "neoforge",
        "minecraftforge", "javafml", "mcp", "lowcodefml"
    };

    /// <summary>
    /// Cap of 64 KiB on the uncompressed size of a metadata entry. Above it ReadEntry throws
    /// InvalidDataException, which ReadDetails catches and turns into the unknown result.
    /// </summary>
    private const int MaxEntryBytes = 64 * 1024;
    /// <summary>
    /// Nested jars up to 32 MiB are buffered whole in memory, and larger ones are skipped. This
    /// bound also keeps the (int) cast of the entry length in range.
    /// </summary>
    private const long MaxNestedJarBytes = 32L * 1024 * 1024;

    // ---- 公开判定：内置依赖（Java、游戏、加载器） ----
    public static bool IsBuiltin(string id) => Builtin.Contains(id);

    // ---- 读取单个 Mod jar 的元数据（使用原有接口） ----
    public static ModDependencyInfo Read(string jarPath)
    {
        // Reduces the full details to id, name and dependency ids for callers of the older model.
        var details = ReadDetails(jarPath);
        return new ModDependencyInfo(details.Id, details.Name, details.DependencyIds);
    }

    // ---- 读取单个 Mod jar 的完整元数据（使用新模型） ----
    public static ModFileDetails ReadDetails(string jarPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(jarPath);

            // 1. Fabric / Quilt
            foreach (var entryName in new[] { "fabric.mod.json", "quilt.mod.json" })
            {
                // Each branch returns, so only the first metadata file found decides the result. A
                // jar holding both fabric.mod.json and quilt.mod.json is read as Fabric.
                var entry = FindEntry(archive, entryName);
                if (entry is not null)
                {
                    // Malformed JSON throws JsonException, which the outer handler catches. The
                    // jar then ends in the unknown result and the TOML files are not tried.
                    using var doc = JsonDocument.Parse(ReadEntry(entry));
                    var root = doc.RootElement;
                    // quilt.mod.json keeps the id, version and provides under quilt_loader.
                    if (root.TryGetProperty("quilt_loader", out var quiltLoader)) root = quiltLoader;
                    var id = root.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
                    var name = root.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
                    // Version and environment are kept only when they are JSON strings. A numeric
                    // version becomes null, and any other kind of environment becomes "both".
                    var version = root.TryGetProperty("version", out var versionElement) && versionElement.ValueKind == JsonValueKind.String ? versionElement.GetString() : null;
                    var environment = root.TryGetProperty("environment", out var env) && env.ValueKind == JsonValueKind.String ? env.GetString() ?? "both" : "both";
                    // Depends and breaks become id-to-range maps. ReadJsonRanges shows how array
                    // and non-string values are folded.
                    var dependsDetails = ReadJsonRanges(root, "depends");
                    var breaks = ReadJsonRanges(root, "breaks");
                    var provides = new List<string>();

                    // In the array form of provides, only non-empty strings are kept.
                    if (root.TryGetProperty("provides", out var providesArray) && providesArray.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in providesArray.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } provided)
                                provides.Add(provided);
                        }
                    }

                    // 内嵌 Jar（Jar-in-Jar）提供的 Mod Id
                    foreach (var nested in archive.Entries)
                    {
                        // Only .jar entries under META-INF/jars/ whose size lies between 1 byte
                        // and 32 MiB are opened.
                        if (!nested.FullName.StartsWith("META-INF/jars/", StringComparison.OrdinalIgnoreCase)
                            || !nested.FullName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                            || nested.Length == 0 || nested.Length > MaxNestedJarBytes)
                            continue;

                        try
                        {
                            using var stream = nested.Open();
                            // The nested jar is copied into a MemoryStream sized to its length,
                            // and Position is rewound to 0 so ZipArchive reads it from the start.
                            using var ms = new MemoryStream((int)nested.Length);
                            stream.CopyTo(ms);
                            ms.Position = 0;
                            using var internalArchive = new ZipArchive(ms, ZipArchiveMode.Read);
                            // Only a nested fabric.mod.json is consulted, and only its top-level
                            // id. A nested jar with any other metadata adds nothing.
                            var internalModEntry = FindEntry(internalArchive, "fabric.mod.json");
                            if (internalModEntry is null) continue;
                            using var internalDoc = JsonDocument.Parse(ReadEntry(internalModEntry));
                            if (internalDoc.RootElement.TryGetProperty("id", out var internalIdElement)
                                && internalIdElement.GetString() is { Length: > 0 } internalId)
                                provides.Add(internalId);
                        }
                        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
                        {
                            // 内嵌 jar 损坏时忽略
                        }
                    }

                    // The object form of provides, for example {"alias": "*"}, contributes its
                    // keys, while the array form yields nothing from ReadJsonRanges. Duplicates
                    // from all three sources are then removed regardless of case.
                    provides.AddRange(ReadJsonRanges(root, "provides").Keys);
                    // The loader comes from which file matched: quilt.mod.json gives "quilt" and
                    // fabric.mod.json gives "fabric".
                    var loader = entryName.StartsWith("quilt", StringComparison.OrdinalIgnoreCase) ? "quilt" : "fabric";
                    return new ModFileDetails(id, name, version, dependsDetails, breaks, environment.ToLowerInvariant(), loader,
                        provides.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
                }
            }

            // 2. Forge / NeoForge
            foreach (var entryName in new[] { "META-INF/neoforge.mods.toml", "META-INF/mods.toml" })
            {
                var entry = FindEntry(archive, entryName);
                if (entry is not null)
                {
                    // TOML metadata carries no breaks, environment or provides, so these come out
                    // empty and "both".
                    var (id, name, version, dependsDetails) = ReadToml(ReadEntry(entry));
                    // neoforge.mods.toml is tried first, so a jar carrying both TOML files is
                    // tagged "neoforge".
                    var loader = entryName.Contains("neoforge", StringComparison.OrdinalIgnoreCase) ? "neoforge" : "forge";
                    return new ModFileDetails(id, name, version, dependsDetails, new(), "both", loader, Array.Empty<string>());
                }
            }

            // 3. Legacy Forge
            var legacy = FindEntry(archive, "mcmod.info");
            // mcmod.info produces its own record with loader "forge".
            if (legacy is not null) return ReadMcmodInfo(ReadEntry(legacy));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or NotSupportedException)
        {
            // file is not a valid jar or has unsupported content
        }

        // This fallback covers jars with no metadata file and jars whose reading failed. All
        // fields are null and the loader is "unknown", and Analyze skips records with an empty id.
        return new ModFileDetails(null, null, null, new(StringComparer.OrdinalIgnoreCase), new(), "both", "unknown", Array.Empty<string>());
    }

    /// <summary>
    /// Turns an object that maps ids to version predicates into id-to-range strings. An array of
    /// predicates is joined with spaces, so {"lib": ["&gt;=1.0", "&lt;2.0"]} gives "&gt;=1.0
    /// &lt;2.0", and a string is kept as is. Any other value, or an empty or blank result, becomes
    /// "*". A missing or non-object property gives an empty map, and keys that differ only in case
    /// overwrite each other, the later one winning.
    /// </summary>
    private static Dictionary<string, string> ReadJsonRanges(JsonElement root, string propertyName)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!root.TryGetProperty(propertyName, out var dependencies) || dependencies.ValueKind != JsonValueKind.Object)
            return result;

        foreach (var dependency in dependencies.EnumerateObject())
        {
            var range = dependency.Value.ValueKind switch
            {
                JsonValueKind.Array => string.Join(" ", dependency.Value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())),
                JsonValueKind.String => dependency.Value.GetString() ?? "*",
                _ => "*"
            };
            result[dependency.Name] = string.IsNullOrWhiteSpace(range) ? "*" : range;
        }

        return result;
    }

    /// <summary>
    /// Tries the exact entry name first, then scans every entry without regard to case, so
    /// META-INF/MODS.TOML is still found.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string name)
        => archive.GetEntry(name)
           ?? archive.Entries.FirstOrDefault(entry =>
                entry.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Decodes the entry as UTF-8 unless a byte order mark names another encoding.
    /// </summary>
    private static string ReadEntry(ZipArchiveEntry entry)
    {
        if (entry.Length > MaxEntryBytes) throw new InvalidDataException("元数据文件过大。");
        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Reads only the parts of mods.toml this class needs, one line at a time, and is not a full
    /// TOML parser. A line starting with [[ commits any pending dependency and picks the current
    /// table: [[mods]] (spaces ignored) for mod fields, or any [[dependencies header for dependency
    /// fields. Single-bracket headers leave the current table unchanged. Later mod keys overwrite
    /// earlier ones, so with several [[mods]] tables the last one's values are returned.
    /// </summary>
    private static (string? Id, string? Name, string? Version, Dictionary<string, string> Depends) ReadToml(string text)
    {
        string? modId = null;
        string? displayName = null;
        string? name = null;
        string? version = null;
        // Null means neither mandatory nor type has been seen in the current dependency table.
        bool? pendingMandatory = null;
        var depends = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        bool inMod = false, inDependency = false;
        string? pendingModId = null, pendingRange = null;

        // A dependency is kept only when mandatory was explicitly "true" (Forge) or type was
        // "required" (NeoForge); optional ones, and ones with neither key, are dropped. The
        // pending state is cleared either way so it can't leak into the next table.
        void CommitDependency()
        {
            if (pendingModId is { Length: > 0 })
            {
                // For example, modId="examplelib", mandatory=true and versionRange="[1.0,)" store
                // examplelib with the range "[1.0,)". Without a versionRange the stored range is
                // "*".
                if (pendingMandatory == true)
                    depends[pendingModId] = string.IsNullOrWhiteSpace(pendingRange) ? "*" : pendingRange;
            }

            pendingModId = null;
            pendingMandatory = null;
            pendingRange = null;
        }

        // Splitting on '\n' leaves a trailing '\r' on CRLF lines, and Trim removes it.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("[[", StringComparison.Ordinal))
            {
                CommitDependency();
                inMod = trimmed.Replace(" ", "", StringComparison.Ordinal) == "[[mods]]";
                inDependency = trimmed.StartsWith("[[dependencies", StringComparison.Ordinal);
                continue;
            }
            if (trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.Length == 0) continue;

            var kv = trimmed.IndexOf('=');
            // Skips lines with no '=' and lines where the key before '=' would be empty.
            if (kv <= 0) continue;

            var key = trimmed[..kv].Trim();
            var val = Unquote(trimmed[(kv + 1)..].Trim());
            if (val.Length == 0) continue;

            if (inMod)
            {
                switch (key)
                {
                    case "modId":
                        modId = val; break;
                    case "displayName":
                        displayName = val; break;
                    case "name":
                        name = val; break;
                    case "version":
                        version = val; break;
                }
            }
            else if (inDependency)
            {
                switch (key)
                {
                    case "modId":
                        pendingModId = val; break;
                    case "mandatory":
                        // If one table has both mandatory and type, whichever line comes later
                        // sets the flag.
                        pendingMandatory = val.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "type":
                        pendingMandatory = val.Equals("required", StringComparison.OrdinalIgnoreCase); break;
                    case "versionRange":
                        pendingRange = val; break;
                }
            }
        }

        // Commits the last dependency table, since no following [[ header closes it.
        CommitDependency();
        // The name falls back from displayName to name, then to modId.
        return (modId, displayName ?? name ?? modId, version, depends);
    }

    /// <summary>
    /// mcmod.info holds either a single object or an array of mod objects, and only the first array
    /// element is read. An empty array gives a forge record with a null id, and listed dependencies
    /// get the range "*" because this format carries none.
    /// </summary>
    private static ModFileDetails ReadMcmodInfo(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array)
        {
            if (root.GetArrayLength() == 0)
                return new(null, null, null, new(StringComparer.OrdinalIgnoreCase), new(), "both", "forge", Array.Empty<string>());
            root = root[0];
        }

        var id = root.TryGetProperty("modid", out var idElement) ? idElement.GetString() : null;
        var name = root.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
        var version = root.TryGetProperty("version", out var versionElement) ? versionElement.GetString() : null;

        var deps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("dependencies", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                var dep = item.GetString();
                if (!string.IsNullOrEmpty(dep))
                    deps[dep] = "*";
            }
        }

        return new(id, name, version, deps, new(), "both", "forge", Array.Empty<string>());
    }

    /// <summary>
    /// Strips quotes and a trailing comment from a TOML value. Traced: in "1.2" # note the closing
    /// quote is at index 4 and " #" at 5, so the value is cut to "1.2" and unquoted to 1.2. A value
    /// such as "a #b" has no " #" after its closing quote, so it returns a #b.
    /// </summary>
    private static string Unquote(string value)
    {
        // A quoted value first loses a trailing " #" comment after its closing quote.
        if (value.Length > 0 && value[0] is '"' or '\'' && value.IndexOf(value[0], 1) is > 0 and var end
            && value.IndexOf(" #", end, StringComparison.Ordinal) is >= 0 and var cut)
            value = value[..cut].TrimEnd();
        // Quotes are removed only when the same quote character opens and closes the value.
        if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
            return value[1..^1];
        // An unquoted value has a trailing " #" comment removed; a " #" inside the quotes is kept.
        var comment = value.IndexOf(" #", StringComparison.Ordinal);
        return comment >= 0 ? value[..comment].Trim() : value;
    }

    // ---- 在后台线程分析一个实例（Mod 页「检查依赖」） ----
    public static Task<ModDependencyReport> CheckAsync(GameInstance instance, string gameDirectory, CancellationToken cancellationToken)
        => Task.Run(() => Analyze(instance, gameDirectory), cancellationToken);

    // ---- 分析一个实例：重复 Mod、依赖缺失（使用新模型） ----
    public static ModDependencyReport Analyze(GameInstance instance, string gameDirectory)
    {
        // Only jars that LocalMods reports as Active are analysed.
        var mods = new LocalMods(gameDirectory)
            .Read(false)
            .Where(mod => mod.Active)
            .ToArray();
        // Maps each primary id to the file names that declare it, and is later used to find
        // duplicates.
        var owners = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<MissingDependency>();
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The first pass learns every id before any dependency is checked, so a dependency on a
        // mod listed later is still found. A jar without an id adds nothing, not even its
        // provides.
        foreach (var mod in mods)
        {
            var details = ReadDetails(mod.Path);
            var id = details.Id;
            if (string.IsNullOrEmpty(id)) continue;
            available.UnionWith(details.Provides);
            if (!owners.TryGetValue(id, out var list)) owners[id] = list = new();
            list.Add(mod.FileName);
        }

        // Primary ids and the ids each jar provides (its provides list and nested jars) count as
        // available.
        available.UnionWith(owners.Keys);

        // The second pass reads each jar again and checks its dependency ids. It names the mod by
        // its display name when one exists, otherwise by its file name.
        foreach (var mod in mods)
        {
            var details = ReadDetails(mod.Path);
            var owner = string.IsNullOrEmpty(mod.Name) ? mod.FileName : mod.Name!;
            foreach (var dep in details.DependencyIds)
            {
                if (Builtin.Contains(dep)) continue;
                if (available.Contains(dep)) continue;
                // Each missing id is reported once, with the first mod found needing it. Two mods
                // that both need lib produce a single entry naming the earlier one.
                if (missing.Any(item => item.ModId.Equals(dep, StringComparison.OrdinalIgnoreCase))) continue;
                missing.Add(new(dep, owner));
            }
        }

        // An id claimed by more than one active file is a duplicate, listed with every file name
        // in read order.
        var duplicates = owners.Where(pair => pair.Value.Count > 1)
                               .Select(pair => new DuplicateModId(pair.Key, pair.Value.ToArray()))
                               .ToArray();

        return new(missing.ToArray(), duplicates);
    }
}
