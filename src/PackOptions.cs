/*
 * Reads and rewrites the resourcePacks line of the game's options.txt, the ordered list of enabled
 * packs. Each change reads the list through ReadResourcePacks, edits it in memory and passes it to
 * WriteResourcePacks, which replaces only that line and keeps every other line. Entries are
 * matched to a pack by the text after the last slash, ignoring case. Enabling and moving create a
 * minimal options.txt first, while renaming leaves a missing file alone.
 */
using System.IO;

namespace IxmeTia;

/// <summary>
/// 资源包列表（options.txt 的 resourcePacks 项）。
/// 改动写入游戏目录里的 options.txt。
/// </summary>
internal static class PackOptions
{
    /// <summary>
    /// 读取 resourcePacks 列表，返回带前缀的名称：file/xxx（文件夹同样是 file/）、file/aaa.zip、vanilla。
    /// </summary>
    public static string[] ReadResourcePacks(string gameDirectory)
    {
        try
        {
            string optionsPath = Path.Combine(gameDirectory, "options.txt");
            if (!File.Exists(optionsPath))
            {
                return [];
            }

            // Only the first resourcePacks line counts, and WriteResourcePacks likewise replaces
            // only the first one.
            foreach (string line in File.ReadLines(optionsPath))
            {
                if (line.StartsWith("resourcePacks:", StringComparison.Ordinal))
                {
                    return ParseList(line);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 读取失败时视为没有资源包
        }

        return [];
    }

    /// <summary>
    /// 启用或停用一个资源包。启用时插到 vanilla 之后（没有 vanilla 时插到最前）。
    /// options.txt 不存在时先创建一个最小文件；读写失败改为抛 IOException 由调用方提示。
    /// </summary>
    public static void SetResourcePackEnabled(string gameDirectory, LocalPack pack, bool enabled)
    {
        try
        {
            EnsureOptionsFile(gameDirectory);
            var packs = ReadResourcePacks(gameDirectory).ToList();
            string entry = "file/" + pack.FileName;

            // Removing every matching entry first means enabling an already enabled pack moves it
            // instead of duplicating it, and disabling clears every copy.
            packs.RemoveAll(existing => Matches(existing, pack.FileName));
            if (enabled)
            {
                // vanilla 是游戏的内置资源包（原版素材），自定义资源包排在它之后。
                int vanillaIndex = packs.FindIndex(existing => existing.Equals("vanilla", StringComparison.OrdinalIgnoreCase));
                // Example: with ["vanilla", "file/b.zip"], enabling a.zip finds vanilla at index 0
                // and inserts at 1. The result is vanilla, file/a.zip, file/b.zip.
                packs.Insert(vanillaIndex >= 0 ? vanillaIndex + 1 : 0, entry);
            }

            WriteResourcePacks(Path.Combine(gameDirectory, "options.txt"), packs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the first line of the inner message is kept, and the original exception stays
            // available as InnerException.
            throw new IOException("无法更新 options.txt。" + ex.Message.Split('\r', '\n')[0], ex);
        }
    }

    public static void MoveResourcePack(string gameDirectory, string fileName, int delta)
    {
        EnsureOptionsFile(gameDirectory);
        string optionsPath = Path.Combine(gameDirectory, "options.txt");
        var packs = ReadResourcePacks(gameDirectory).ToList();

        int index = packs.FindIndex(existing => Matches(existing, fileName));
        if (index < 0)
        {
            throw new InvalidOperationException("此资源包尚未启用。");
        }

        // The clamp keeps the target inside the list. With three packs, index 2 and delta +1, the
        // target stays 2, so nothing is written.
        int target = Math.Clamp(index + delta, 0, packs.Count - 1);
        if (target == index)
        {
            return;
        }

        string value = packs[index];
        packs.RemoveAt(index);
        packs.Insert(target, value);
        WriteResourcePacks(optionsPath, packs);
    }

    /// <summary>
    /// 资源包更新后换了文件名：把 options.txt 里旧名字那一项改成新名字，位置不变；未启用时不改。
    /// </summary>
    public static void RenameResourcePack(string gameDirectory, string fileName, string newFileName)
    {
        // With no options.txt the list is empty and the index is -1, so no file is created or
        // written.
        var packs = ReadResourcePacks(gameDirectory).ToList();
        int index = packs.FindIndex(existing => Matches(existing, fileName));
        if (index < 0)
        {
            return;
        }

        packs[index] = "file/" + newFileName;
        WriteResourcePacks(Path.Combine(gameDirectory, "options.txt"), packs);
    }

    private static void EnsureOptionsFile(string gameDirectory)
    {
        string path = Path.Combine(gameDirectory, "options.txt");
        if (File.Exists(path))
        {
            return;
        }

        Directory.CreateDirectory(gameDirectory);
        File.WriteAllText(path, "resourcePacks:[\"vanilla\"]\n");
    }

    private static void WriteResourcePacks(string path, List<string> packs)
    {
        string[] lines = File.ReadAllLines(path);
        // Entries are quoted and comma-joined without escaping, producing for example
        // resourcePacks:["vanilla","file/a.zip"].
        string replacement = "resourcePacks:[" + string.Join(",", packs.Select(item => $"\"{item}\"")) + "]";

        bool replaced = false;
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith("resourcePacks:", StringComparison.Ordinal))
            {
                lines[i] = replacement;
                replaced = true;
                break;
            }
        }

        if (!replaced)
        {
            // When there is no resourcePacks line yet, the list is appended as the file's last
            // line.
            lines = lines.Concat([replacement]).ToArray();
        }

        File.WriteAllLines(path, lines);
    }

    internal static bool Matches(string entry, string fileName)
    {
        // Example: 'file/a.zip' yields 'a.zip'. 'vanilla' has no slash, so it is compared whole.
        int slash = entry.LastIndexOf('/');
        string name = slash >= 0 ? entry[(slash + 1)..] : entry;
        return name.Equals(fileName, StringComparison.OrdinalIgnoreCase);
    }

    private static string[] ParseList(string line)
    {
        // Takes the text between the first '[' and the last ']'. A line without such a pair in
        // that order reads as an empty list.
        int start = line.IndexOf('[', StringComparison.Ordinal);
        int end = line.LastIndexOf(']');
        if (start < 0 || end <= start)
        {
            return [];
        }

        return line[(start + 1)..end]
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(Unquote)
            .Where(item => item.Length > 0)
            .ToArray();
    }

    private static string Unquote(string item)
    {
        string trimmed = item.Trim();
        // Strips one pair of surrounding double quotes, and an unquoted item comes back trimmed.
        // An item that ends up empty is dropped by ParseList.
        return trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"' ? trimmed[1..^1] : trimmed;
    }
}
