using System.IO;
using System.Text.RegularExpressions;

namespace IxmeTia;

/// <summary>
/// Reads the currently configured shader pack for an instance: Iris (``config/iris.properties``)
/// first, then OptiFine's legacy ``optionsshaders.txt``; turns it off or renames it there.
/// </summary>
internal static partial class ShaderStatus
{
    [GeneratedRegex(@"§.")]
    private static partial Regex FormatCode();

    /// <returns>Display name, or null when shaders are disabled or nothing is configured.</returns>
    public static string? Read(string gameDirectory)
    {
        try
        {
            var iris = Path.Combine(gameDirectory, "config", "iris.properties");
            if (File.Exists(iris))
            {
                var enabled = true;
                string? pack = null;
                // Later lines override earlier ones; an empty shaderPack value leaves the previous
                // pack in place.
                foreach (var line in File.ReadLines(iris))
                {
                    var separator = line.IndexOf('=');
                    if (separator <= 0)
                    {
                        continue;
                    }

                    var key = line[..separator].Trim();
                    var value = line[(separator + 1)..].Trim();
                    if (key.Equals("enableShaders", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only a literal "false" disables shaders; a missing or other value counts
                        // as enabled.
                        enabled = !value.Equals("false", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (key.Equals("shaderPack", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    {
                        pack = value;
                    }
                }

                // Iris disabling shaders returns null without consulting OptiFine's file.
                if (!enabled)
                {
                    return null;
                }

                // Iris enabled with no pack falls through to the OptiFine file.
                if (pack is { Length: > 0 })
                {
                    return pack;
                }
            }

            var optiFine = Path.Combine(gameDirectory, "optionsshaders.txt");
            if (File.Exists(optiFine))
            {
                // Only the first shaderPack= line counts, and an empty value there means no
                // shaders.
                foreach (var line in File.ReadLines(optiFine))
                {
                    if (!line.StartsWith("shaderPack=", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var pack = line["shaderPack=".Length..].Trim();
                    if (pack.Length == 0)
                    {
                        return null;
                    }

                    if (pack.Equals("(internal)", StringComparison.OrdinalIgnoreCase))
                    {
                        return "内置光影";
                    }

                    // Strips two-character formatting codes, such as "§a", from the pack name
                    // before display.
                    return FormatCode().Replace(pack, string.Empty);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return null;
    }

    /// <summary>Turns shaders off in the files <see cref="Read"/> reads, where they exist.</summary>
    public static void Disable(string gameDirectory)
    {
        Set(Path.Combine(gameDirectory, "config", "iris.properties"), "enableShaders", _ => "false");
        Set(Path.Combine(gameDirectory, "optionsshaders.txt"), "shaderPack", _ => "");
    }

    /// <summary>Moves a shader choice of <paramref name="fileName"/> over to <paramref name="newFileName"/>.</summary>
    public static void Rename(string gameDirectory, string fileName, string newFileName)
    {
        string? Swap(string? value) => fileName.Equals(value, StringComparison.OrdinalIgnoreCase) ? newFileName : value;
        Set(Path.Combine(gameDirectory, "config", "iris.properties"), "shaderPack", Swap);
        Set(Path.Combine(gameDirectory, "optionsshaders.txt"), "shaderPack", Swap);
    }

    /// <summary>
    /// Gives every <paramref name="key"/> line of an existing file the value <paramref name="change"/>
    /// makes of its old one; a file without the key gains it when change(null) is not null.
    /// </summary>
    private static void Set(string file, string key, Func<string?, string?> change)
    {
        if (!File.Exists(file))
        {
            return;
        }

        var lines = File.ReadAllLines(file).ToList();
        var found = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var separator = lines[i].IndexOf('=');
            if (separator > 0 && lines[i][..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                found = true;
                lines[i] = key + "=" + change(lines[i][(separator + 1)..].Trim());
            }
        }

        if (!found && change(null) is { } value)
        {
            lines.Add(key + "=" + value);
        }

        File.WriteAllLines(file, lines);
    }
}
