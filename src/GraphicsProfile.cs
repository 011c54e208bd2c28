/*
 * Turns detected hardware into a graphics recommendation and writes it into a game's options file.
 * Classify drops basic display drivers and passes the remaining GPU names to HardwareTier, which
 * matches model substrings to a tier. Build maps that tier to a recommended settings set and a
 * compatibility settings set, plus advice text and notes. Describe renders the resulting plan as
 * text. Apply takes either settings set, rewrites or appends the matching keys in options.txt,
 * keeps a backup made once, and turns shaders off when the settings ask for it.
 */
using System.Globalization;
using System.IO;
using System.Linq;

namespace IxmeTia;

/// <summary>根据硬件检测出的实际显卡与实例信息，生成可解释的画质推荐。</summary>
internal static class GraphicsProfile
{
    /// <summary>把检测出的实际显卡归一成档位。</summary>
    public static GpuTier Classify(HardwareInfo hardware)
    {
        // 按名字排除 Microsoft Basic Display Adapter 这类基本显示驱动。
        string[] chips = [.. hardware.Gpus.Select(gpu => gpu.Name)
            .Where(name => !name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase))];
        if (chips.Length == 0)
        {
            // 一张可识别的显卡名都没有，认定做不出判断。
            return GpuTier.Unknown;
        }
        // The names are joined with spaces, while HardwareTier splits its input on '/'. If that
        // call returns null because every segment is blank, the result also ends up as Unknown.
        return HardwareTier(string.Join(" ", chips)) ?? GpuTier.Unknown;
    }

    /// <summary>按显卡型号定档位；没有任何非空的显卡名时返回 null。</summary>
    private static GpuTier? HardwareTier(string gpus)
    {
        // recognized stays false unless some segment has non-blank text, and that is what lets the
        // method return null instead of its Integrated starting value.
        var recognized = false;
        var best = GpuTier.Integrated;
        foreach (var chip in gpus.Split(['/'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (chip.Trim().Length == 0) continue;
            recognized = true;
            // The branches are tested in order, so an earlier pattern wins. "Intel Arc A770" hits
            // "Arc A7" and becomes High before the "Intel" check could make it Integrated. "NVIDIA
            // GeForce GTX 1650" is Mid and "Intel UHD Graphics 620" is Integrated. A name that
            // matches nothing, such as "GT 730", falls to Low.
            GpuTier tier = chip.Contains("RTX 50", StringComparison.OrdinalIgnoreCase)
                || chip.Contains("RTX 40", StringComparison.OrdinalIgnoreCase)
                || chip.Contains("RTX 30", StringComparison.OrdinalIgnoreCase)
                || chip.Contains("RX 7", StringComparison.OrdinalIgnoreCase)
                || chip.Contains("RX 6", StringComparison.OrdinalIgnoreCase)
                || chip.Contains("Arc A7", StringComparison.OrdinalIgnoreCase) ? GpuTier.High
                : chip.Contains("RTX 20", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("GTX 16", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("GTX 10", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("RX 5", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("Arc A5", StringComparison.OrdinalIgnoreCase) ? GpuTier.Mid
                : chip.Contains("Intel", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("Radeon Graphics", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("Vega", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("Iris", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("UHD", StringComparison.OrdinalIgnoreCase)
                    || chip.Contains("HD Graphics", StringComparison.OrdinalIgnoreCase) ? GpuTier.Integrated
                : GpuTier.Low;
            // Keeps whichever tier compares greater under GpuTier's enum order, so with several
            // segments the result depends on that order and not on the order of the segments.
            if (tier > best)
            {
                best = tier;
            }
        }
        return recognized ? best : null;
    }

    /// <summary>档位的可读标签，给界面和处方文案用。</summary>
    public static string TierText(GpuTier tier) => tier switch
    {
        GpuTier.High => "高性能独显",
        GpuTier.Mid => "主流独显",
        GpuTier.Low => "入门独显",
        GpuTier.Integrated => "核显 / 轻薄本",
        _ => "未识别显卡",
    };

    /// <summary>
    /// Builds the recommended and compatibility settings for the classified tier, along with the
    /// shader, upscaling and note text. It only reads hardware and instance and writes nothing.
    /// </summary>
    public static GraphicsPlan Build(HardwareInfo hardware, GameInstance instance)
    {
        var tier = Classify(hardware);
        // Vendor detection reads the full GpuText rather than the filtered names that Classify
        // used for the tier, so basic display driver names are still searched here.
        var nvidia = hardware.GpuText.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
        var amd = hardware.GpuText.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || hardware.GpuText.Contains("Radeon", StringComparison.OrdinalIgnoreCase);
        var tierName = TierText(tier);

        GraphicsSettings settings = tier switch
        {
            GpuTier.High => new GraphicsSettings(24, 12, 260, false, 2, true, 0, true, true, null),
            GpuTier.Mid => new GraphicsSettings(16, 10, 144, false, 2, true, 1, true, true, null),
            GpuTier.Low => new GraphicsSettings(12, 8, 90, false, 1, true, 2, true, true, null),
            GpuTier.Integrated => new GraphicsSettings(8, 6, 60, true, 0, false, 2, false, false, null),
            _ => new GraphicsSettings(10, 8, 60, true, 1, true, 2, true, true, null),
        };
        // High and Mid get their own fallback; Low, Integrated and Unknown share the most
        // conservative one. The recommended plan leaves the shader choice alone (null); the
        // fallback's "" turns shaders off.
        GraphicsSettings compatSettings = tier switch
        {
            GpuTier.High => new GraphicsSettings(16, 10, 120, true, 1, true, 2, false, false, ""),
            GpuTier.Mid => new GraphicsSettings(12, 8, 60, true, 0, false, 2, false, false, ""),
            _ => new GraphicsSettings(6, 4, 45, true, 0, false, 2, false, false, ""),
        };

        var shader = tier switch
        {
            GpuTier.High => "可开 Complementary Unbound / BSL 中等偏上光影；26.x 新版本建议先确认光影支持版本。",
            GpuTier.Mid => "推荐 Complementary Reimagined 中低配 / MakeUp Ultra Fast，渲染距离 16 以内。",
            GpuTier.Low => "推荐 MakeUp Ultra Fast 或 Complementary 最低配；光影异常时用「兼容模式」关闭光影。",
            GpuTier.Integrated => "建议不开光影；若一定要，选 Ultra Fast 级并关闭云、实体阴影与高精度纹理。",
            _ => "未识别显卡时先使用「兼容模式」，确认能稳定启动后再逐步开启画质选项。",
        };
        // NVIDIA is checked first, so a GpuText that names both vendors gets the NVIDIA advice.
        // Text naming neither vendor gets the generic driver-scaling advice.
        var upscale = nvidia
            ? "NVIDIA 显卡可在驱动面板开启 NIS 超分，或使用 DLSS 支持的光影/渲染方案；低帧时优先降渲染距离。"
            : amd
                ? "AMD 显卡可在驱动面板开启 RSR 超分；也可在 1.21+ 使用 FSR 类渲染模组按需开启。"
                : "可在显卡驱动面板开启整数缩放 / 超分；核显建议降低分辨率窗口运行。";

        var notes = new List<string>
        {
            $"检测到 {hardware.GpuText}（{tierName}），内存 {hardware.Ram}。",
            $"实例 {instance.Name}（{instance.Version}，{instance.EffectiveLoader}）。",
            "应用后需要重启游戏才会生效；原 options.txt 会备份为 options.txt.ixmetia-backup。",
        };
        // When the hardware reports a dedicated GPU but the tier is Integrated, both this note and
        // the next one are added.
        if (tier == GpuTier.Integrated)
        {
            notes.Add("核显笔记本请优先插电并设为高性能电源计划，同时把 Java 指定到独显（若存在）。");
        }
        if (hardware.HasDedicatedGpu && tier == GpuTier.Integrated)
        {
            notes.Add("检测到独显但当前显卡可能被识别为核显，请在「性能处方」里把 Java 设为高性能 GPU。");
        }

        // The summary strings quote the settings' own values, so they stay in step with the tables
        // above. The notes list is copied into an array for the plan.
        return new GraphicsPlan(
            tierName,
            $"按 {tierName} 推荐：渲染距离 {settings.RenderDistance}，画质 {settings.GraphicsModeText}，"
            + $"帧率上限 {settings.MaxFps}",
            settings,
            $"兼容模式：渲染距离 {compatSettings.RenderDistance}，画质 {compatSettings.GraphicsModeText}，"
            + "关闭光影/云/实体阴影，适合崩溃或掉帧时",
            compatSettings, shader, upscale, [.. notes]);
    }

    /// <summary>把推荐写入实例的 options.txt（哪怕游戏从未运行过）。两个模式共用同一段逻辑，只有输入不同。</summary>
    public static string Apply(string gameDirectory, GraphicsSettings settings)
    {
        var optionsFile = Path.Combine(gameDirectory, "options.txt");
        // Creating the directory first lets the write below succeed for an instance that has never
        // been run.
        Directory.CreateDirectory(gameDirectory);
        var desired = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["renderDistance"] = settings.RenderDistance.ToString(CultureInfo.InvariantCulture),
            ["simulationDistance"] = settings.SimulationDistance.ToString(CultureInfo.InvariantCulture),
            ["maxFps"] = settings.MaxFps.ToString(CultureInfo.InvariantCulture),
            ["enableVsync"] = settings.Vsync ? "true" : "false",
            ["graphicsMode"] = settings.GraphicsMode.ToString(CultureInfo.InvariantCulture),
            ["ao"] = settings.SmoothLighting ? "true" : "false",
            ["particles"] = settings.Particles.ToString(CultureInfo.InvariantCulture),
            ["entityShadows"] = settings.EntityShadows ? "true" : "false",
            ["renderClouds"] = settings.RenderClouds ? "true" : "false",
        };
        // A missing file starts as an empty list, so every desired key is appended and the file is
        // created by the write.
        var lines = File.Exists(optionsFile)
            ? new List<string>(File.ReadAllLines(optionsFile))
            : [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            // Lines with no colon, or with the colon as the first character (separator 0), have no
            // key and are kept unchanged. The same holds for keys that are not in the dictionary.
            var separator = lines[i].IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }
            // The key is everything before the first colon, compared ordinally and exactly.
            // "renderDistance:12" becomes "renderDistance:24" when RenderDistance is 24.
            // "renderDistance :12" keeps its line, and a new renderDistance line is appended at
            // the end. A key that appears twice has both of its lines rewritten.
            var key = lines[i][..separator];
            if (!desired.TryGetValue(key, out var value))
            {
                continue;
            }
            lines[i] = key + ":" + value;
            seen.Add(key);
        }
        // Only keys absent from the file are appended at the end, so existing lines keep their
        // positions.
        foreach (var (key, value) in desired)
        {
            if (!seen.Contains(key))
            {
                lines.Add(key + ":" + value);
            }
        }
        // The backup is taken before the first apply only and never replaced, so it keeps the
        // user's own options through later applies.
        if (File.Exists(optionsFile) && !File.Exists(optionsFile + ".ixmetia-backup"))
        {
            File.Copy(optionsFile, optionsFile + ".ixmetia-backup", overwrite: true);
        }
        // Written as UTF-8 without a byte order mark, so the file's first line begins directly
        // with its key text.
        File.WriteAllLines(optionsFile, lines, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // The game does not read shaders from options.txt: Iris and OptiFine keep them in their
        // own files.
        if (settings.ShaderPack is "")
        {
            ShaderStatus.Disable(gameDirectory);
        }
        // Returns the path that was written, whether the file was created or updated.
        return optionsFile;
    }

    /// <summary>
    /// Formats a plan as multi-line text in a fixed order: a header with the tier, the summary, two
    /// settings lines, shader advice, upscale advice, the compatibility summary, then one bulleted
    /// line per note.
    /// </summary>
    public static string Describe(GraphicsPlan plan)
    {
        var text = new System.Text.StringBuilder();
        // InvariantCulture keeps the interpolated numbers free of locale-specific formatting.
        text.AppendLine(CultureInfo.InvariantCulture, $"硬件感知画质方案 · {plan.TierText}");
        text.AppendLine(plan.Summary);
        text.AppendLine(CultureInfo.InvariantCulture,
            $"渲染距离 {plan.Settings.RenderDistance} / 模拟距离 {plan.Settings.SimulationDistance} / "
            + $"帧率上限 {plan.Settings.MaxFps} / 垂直同步 {(plan.Settings.Vsync ? "开" : "关")}");
        text.AppendLine(CultureInfo.InvariantCulture,
            $"画质 {plan.Settings.GraphicsModeText} / 平滑光照 {(plan.Settings.SmoothLighting ? "开" : "关")} / "
            + $"粒子 {plan.Settings.ParticlesText} / 云 {(plan.Settings.RenderClouds ? "开" : "关")} / "
            + $"实体阴影 {(plan.Settings.EntityShadows ? "开" : "关")}");
        text.AppendLine("光影：" + plan.ShaderAdvice);
        text.AppendLine("超分：" + plan.UpscaleAdvice);
        text.AppendLine(plan.CompatSummary);
        foreach (var note in plan.Notes)
        {
            text.AppendLine("· " + note);
        }
        return text.ToString();
    }
}
