/*
 * Packages a game instance's directory into a modpack zip in one of three formats and returns how
 * many files were linked for download versus bundled, plus warnings. ExportAsync gathers files
 * from fixed folders and options.txt, splitting jars under mods from everything else. For Mrpack
 * it hashes each jar and asks Modrinth which hashes it knows. One writer then streams the files
 * into a temporary zip beside the destination, adds that format's manifest and moves the temp file
 * into place. Validate reopens the finished archive, and its warnings join those from the lookup.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxmeTia;

internal static class ModpackExport
{
	/// <summary>
	/// Only these folders under the game directory are scanned, recursively, so other top-level
	/// content such as saves is left out of every format.
	/// </summary>
	private static readonly string[] OverrideFolders =
		["mods", "config", "scripts", "kubejs", "defaultconfigs", "patchouli_books", "resourcepacks", "shaderpacks"];

	/// <summary>
	/// Matched case-insensitively against the bare file name, so the file is dropped at any depth.
	/// </summary>
	private static readonly string[] SkippedFileNames = [".DS_Store"];

	/// <summary>
	/// The mods and overrides lists keep each file's absolute source path and its slash-separated
	/// path relative to the game directory, and every writer uses that relative path as the entry
	/// name under its own prefix.
	/// </summary>
	public static async Task<ModpackExportResult> ExportAsync(
		GameInstance instance,
		string destination,
		ModpackExportFormat format,
		Action<GameProgress> report,
		CancellationToken cancellationToken)
	{
		var gameDirectory = instance.GameDirectory;
		var warnings = new List<string>();
		var overrides = new List<(string Source, string Relative)>();
		var mods = new List<(string Source, string Relative)>();

		foreach (var folder in OverrideFolders)
		{
			var root = Path.Combine(gameDirectory, folder);
			if (!Directory.Exists(root))
			{
				continue;
			}

			foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (SkippedFileNames.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
				{
					continue;
				}

				// Backslashes become forward slashes so zip entry names and Mrpack paths look the
				// same on every platform.
				var relative = Path.GetRelativePath(gameDirectory, file).Replace('\\', '/');
				// Only .jar files under mods count as mods; any other file in that folder, such as
				// a config or text file, goes to overrides.
				if (folder == "mods" && file.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
				{
					mods.Add((file, relative));
				}
				else
				{
					overrides.Add((file, relative));
				}
			}
		}

		var options = Path.Combine(gameDirectory, "options.txt");
		if (File.Exists(options))
		{
			// Added after the scan with a fixed relative name, so it always lands at the root of
			// the override area.
			overrides.Add((options, "options.txt"));
		}

		var remote = new Dictionary<string, ModrinthVersion>(StringComparer.OrdinalIgnoreCase);
		// Keyed by relative path; each value holds lowercase hex SHA-1 and SHA-512 plus the byte
		// length, which the Mrpack index needs for each linked file.
		var hashes = new Dictionary<string, (string Sha1, string Sha512, long Size)>(StringComparer.OrdinalIgnoreCase);
		// Hashing and the network lookup happen only for Mrpack with at least one jar; otherwise
		// both maps stay empty.
		if (format == ModpackExportFormat.Mrpack && mods.Count > 0)
		{
			foreach (var mod in mods)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Each jar is read fully into memory once, and both hashes come from the same
				// bytes.
				var bytes = await File.ReadAllBytesAsync(mod.Source, cancellationToken);
				hashes[mod.Relative] = (Convert.ToHexStringLower(SHA1.HashData(bytes)),
					Convert.ToHexStringLower(SHA512.HashData(bytes)),
					bytes.LongLength);
			}

			// The lookup is keyed by SHA-1, so two jars with identical content map to the same
			// remote version.
			remote = await LookupRemoteAsync([.. hashes.Keys.Select(path => hashes[path].Sha1)], warnings, cancellationToken);
		}

		// The extra unit is covered only by the final completion report; per-file reports count up
		// to the number of files actually bundled.
		var total = overrides.Count + mods.Count + 1;
		report(new GameProgress("正在准备整合包…", 0, total));

		switch (format)
		{
			case ModpackExportFormat.Mrpack:
				await WriteMrpackAsync(instance, destination, gameDirectory, overrides, mods, hashes, remote, report, total, cancellationToken);
				break;
			case ModpackExportFormat.CurseForge:
				await WriteCurseForgeAsync(instance, destination, overrides, mods, report, total, cancellationToken);
				break;
			default:
				await WriteMultiMcAsync(instance, destination, overrides, mods, report, total, cancellationToken);
				break;
		}

		report(new GameProgress("导出完成", total, total));

		// In the other formats every file is bundled, so nothing counts as resolved.
		// Only jars whose match offers a primary file are linked, as in WriteMrpackAsync.
		var resolved = format == ModpackExportFormat.Mrpack
			? mods.Count(mod => remote.TryGetValue(hashes[mod.Relative].Sha1, out var version) && version.Files.Any(file => file.Primary && file.Url.Length > 0))
			: 0;
		// Example: 3 jars, 5 overrides and 2 resolved jars give 1 + 5 = 6 bundled files for
		// Mrpack, while the other formats bundle all 8.
		var local = format == ModpackExportFormat.Mrpack
			? mods.Count - resolved + overrides.Count
			: mods.Count + overrides.Count;
		warnings.AddRange(Validate(destination, format));
		// For Mrpack the second count works out to the same number as local, namely the files
		// placed under overrides in the archive.
		return new ModpackExportResult(destination, format, resolved,
			format == ModpackExportFormat.Mrpack ? overrides.Count + mods.Count - resolved : local,
			warnings.ToArray());
	}

	/// <summary>
	/// Returns a map from SHA-1 to the matched version; hashes Modrinth does not know are simply
	/// absent, and their jars are bundled later.
	/// </summary>
	private static async Task<Dictionary<string, ModrinthVersion>> LookupRemoteAsync(
		string[] sha1s, List<string> warnings, CancellationToken cancellationToken)
	{
		var result = new Dictionary<string, ModrinthVersion>(StringComparer.OrdinalIgnoreCase);
		// Hashes are sent in batches of 100 per request.
		foreach (var chunk in sha1s.Chunk(100))
		{
			try
			{
				foreach (var (hash, version) in await ModrinthApi.GetVersionsByHashesAsync(chunk, cancellationToken))
				{
					result[hash] = version;
				}
			}
			catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
			{
				// The first failed batch ends the lookup, but matches from earlier batches stay in
				// the result. A cancellation that surfaces as TaskCanceledException is also turned
				// into this warning, and the writer's next token check then throws.
				warnings.Add("无法连接 Modrinth，所有 Mod 将打入 overrides（本地文件）。");
				break;
			}
		}

		return result;
	}

	/// <summary>
	/// Jars whose hash matched a version with a primary file that has a URL become entries in the
	/// index's files list; all other jars and all overrides are copied under overrides/.
	/// </summary>
	private static async Task WriteMrpackAsync(
		GameInstance instance,
		string destination,
		string gameDirectory,
		List<(string Source, string Relative)> overrides,
		List<(string Source, string Relative)> mods,
		Dictionary<string, (string Sha1, string Sha512, long Size)> hashes,
		Dictionary<string, ModrinthVersion> remote,
		Action<GameProgress> report,
		long total,
		CancellationToken cancellationToken)
	{
		var files = new List<Dictionary<string, object?>>();
		var local = new List<(string Source, string Relative)>();
		foreach (var mod in mods)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (remote.TryGetValue(hashes[mod.Relative].Sha1, out var version))
			{
				// A match with no usable primary file falls through to bundling rather than
				// writing an entry without a download.
				var file = version.Files.FirstOrDefault(currentFile => currentFile.Primary && currentFile.Url.Length > 0);
				if (file is not null)
				{
					files.Add(new Dictionary<string, object?>
					{
						["path"] = mod.Relative,
						["hashes"] = new Dictionary<string, string>
						{
							["sha1"] = hashes[mod.Relative].Sha1, ["sha512"] = hashes[mod.Relative].Sha512
						},
						["downloads"] = new[] { file.Url },
						["fileSize"] = hashes[mod.Relative].Size
					});
					continue;
				}
			}

			// The source path is rebuilt from the game directory and the relative path, which
			// gives the same file the scan found.
			local.Add((Path.Combine(gameDirectory, mod.Relative), mod.Relative));
		}

		local.AddRange(overrides);

		// Writing goes to a sibling temp file so an existing file at destination is replaced only
		// by a complete archive.
		var staged = destination + ".tmp";
		try
		{
			// The archive must be disposed before the move, because disposal writes the zip
			// directory and releases the file handle.
			using (var zip = System.IO.Compression.ZipFile.Open(staged, System.IO.Compression.ZipArchiveMode.Create))
			{
				long done = 0;
				foreach (var (source, relative) in local)
				{
					cancellationToken.ThrowIfCancellationRequested();
					var entry = zip.CreateEntry("overrides/" + relative, System.IO.Compression.CompressionLevel.Optimal);
					await using (var output = entry.Open())
					await using (var input = File.OpenRead(source))
					{
						await input.CopyToAsync(output, cancellationToken);
					}

					done++;
					report(new GameProgress(Path.GetFileName(source), done, total));
				}

				// The version id is the local time of export to the second, for example
				// cv-20240101120000 for noon on that day.
				var index = new Dictionary<string, object?>
				{
					["formatVersion"] = 1,
					["game"] = "minecraft",
					["versionId"] = $"cv-{DateTime.Now:yyyyMMddHHmmss}",
					["name"] = instance.Name,
					["summary"] = "由方境 IxmeTia 导出 · " + instance.VersionLabel,
					["files"] = files,
					["dependencies"] = Dependencies(instance)
				};
				var entryIndex = zip.CreateEntry("modrinth.index.json", System.IO.Compression.CompressionLevel.Optimal);
				await using (var output = entryIndex.Open())
				{
					await JsonSerializer.SerializeAsync(output, index,
						new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
				}
			}

			// Runs only after every entry succeeded; on failure or cancellation the exception
			// skips the move and the finally block removes the partial temp file.
			File.Move(staged, destination, overwrite: true);
		}
		finally
		{
			// After a successful move the temp path no longer exists, so this deletes nothing.
			TryDelete(staged);
		}
	}

	/// <summary>
	/// Bundles every file, jars included, under overrides/; the manifest's files list is always
	/// empty, so nothing is downloaded on import.
	/// </summary>
	private static async Task WriteCurseForgeAsync(
		GameInstance instance,
		string destination,
		List<(string Source, string Relative)> overrides,
		List<(string Source, string Relative)> mods,
		Action<GameProgress> report,
		long total,
		CancellationToken cancellationToken)
	{
		// Example: Fabric with loader version 0.15.11 gives fabric-0.15.11, while a missing loader
		// version gives an empty modLoaders array.
		var loaderId = LoaderId(instance);
		var manifest = new Dictionary<string, object?>
		{
			["minecraft"] = new Dictionary<string, object?>
			{
				["version"] = instance.Version,
				["modLoaders"] = loaderId is null ? Array.Empty<object>() : new[] { new { id = loaderId, primary = true } }
			},
			["manifestType"] = "minecraftModpack",
			["manifestVersion"] = 1,
			["name"] = instance.Name,
			["version"] = "1.0.0",
			["author"] = "方境 IxmeTia",
			["files"] = Array.Empty<object>(),
			["overrides"] = "overrides"
		};

		var staged = destination + ".tmp";
		try
		{
			using (var zip = System.IO.Compression.ZipFile.Open(staged, System.IO.Compression.ZipArchiveMode.Create))
			{
				long done = 0;
				// Mods are written before overrides, so progress lists jars first.
				foreach (var (source, relative) in mods.Select(mod => (mod.Source, mod.Relative)).Concat(overrides))
				{
					cancellationToken.ThrowIfCancellationRequested();
					var entry = zip.CreateEntry("overrides/" + relative, System.IO.Compression.CompressionLevel.Optimal);
					await using (var output = entry.Open())
					await using (var input = File.OpenRead(source))
					{
						await input.CopyToAsync(output, cancellationToken);
					}

					done++;
					report(new GameProgress(Path.GetFileName(source), done, total));
				}

				var entryManifest = zip.CreateEntry("manifest.json", System.IO.Compression.CompressionLevel.Optimal);
				await using (var output = entryManifest.Open())
				{
					await JsonSerializer.SerializeAsync(output, manifest,
						new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
				}
			}

			File.Move(staged, destination, overwrite: true);
		}
		finally
		{
			TryDelete(staged);
		}
	}

	/// <summary>
	/// Uses the .minecraft/ prefix instead of overrides/ and describes the game and loader as
	/// components, each given as a uid and a version.
	/// </summary>
	private static async Task WriteMultiMcAsync(
		GameInstance instance,
		string destination,
		List<(string Source, string Relative)> overrides,
		List<(string Source, string Relative)> mods,
		Action<GameProgress> report,
		long total,
		CancellationToken cancellationToken)
	{
		var components = new List<Dictionary<string, object?>>
		{
			new() { ["uid"] = "net.minecraft", ["version"] = instance.Version, ["important"] = true }
		};
		// A loader component is added only when a loader version is known; any other loader kind
		// leaves only the game component.
		switch (instance.EffectiveLoader)
		{
			case LoaderKind.Fabric:
				if (!string.IsNullOrEmpty(instance.LoaderVersion))
				{
					components.Add(new Dictionary<string, object?>
						{ ["uid"] = "net.fabricmc.fabric-loader", ["version"] = instance.LoaderVersion });
				}

				break;
			case LoaderKind.Forge:
				if (!string.IsNullOrEmpty(instance.LoaderVersion))
				{
					components.Add(new Dictionary<string, object?>
						{ ["uid"] = "net.minecraftforge", ["version"] = instance.LoaderVersion });
				}

				break;
			case LoaderKind.NeoForge:
				if (!string.IsNullOrEmpty(instance.LoaderVersion))
				{
					components.Add(new Dictionary<string, object?>
						{ ["uid"] = "net.neoforged", ["version"] = instance.LoaderVersion });
				}

				break;
		}

		var pack = new Dictionary<string, object?> { ["formatVersion"] = 1, ["components"] = components };

		var staged = destination + ".tmp";
		try
		{
			using (var zip = System.IO.Compression.ZipFile.Open(staged, System.IO.Compression.ZipArchiveMode.Create))
			{
				long done = 0;
				foreach (var (source, relative) in mods.Select(mod => (mod.Source, mod.Relative)).Concat(overrides))
				{
					cancellationToken.ThrowIfCancellationRequested();
					var entry = zip.CreateEntry(".minecraft/" + relative, System.IO.Compression.CompressionLevel.Optimal);
					await using (var output = entry.Open())
					await using (var input = File.OpenRead(source))
					{
						await input.CopyToAsync(output, cancellationToken);
					}

					done++;
					report(new GameProgress(Path.GetFileName(source), done, total));
				}

				var entryPack = zip.CreateEntry("mmc-pack.json", System.IO.Compression.CompressionLevel.Optimal);
				await using (var output = entryPack.Open())
				{
					await JsonSerializer.SerializeAsync(output, pack,
						new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
				}

				var cfg = zip.CreateEntry("instance.cfg", System.IO.Compression.CompressionLevel.Optimal);
				// The writer owns the entry stream and closes it on disposal, which must happen
				// before the archive itself is disposed.
				await using (var writer = new StreamWriter(cfg.Open()))
				{
					await writer.WriteLineAsync("[General]");
					await writer.WriteLineAsync($"name={instance.Name}");
					await writer.WriteLineAsync("InstanceType=OneSix");
				}
			}

			File.Move(staged, destination, overwrite: true);
		}
		finally
		{
			TryDelete(staged);
		}
	}

	/// <summary>
	/// Builds the Mrpack dependencies map; for example Forge with 47.2.0 gives minecraft plus forge
	/// = 47.2.0, and an empty loader version leaves only minecraft.
	/// </summary>
	private static Dictionary<string, string> Dependencies(GameInstance instance)
	{
		var result = new Dictionary<string, string> { ["minecraft"] = instance.Version };
		switch (instance.EffectiveLoader)
		{
			case LoaderKind.Fabric:
				if (!string.IsNullOrEmpty(instance.LoaderVersion))
				{
					result["fabric-loader"] = instance.LoaderVersion;
				}

				break;
			case LoaderKind.Forge:
				if (!string.IsNullOrEmpty(instance.LoaderVersion))
				{
					result["forge"] = instance.LoaderVersion;
				}

				break;
			case LoaderKind.NeoForge:
				if (!string.IsNullOrEmpty(instance.LoaderVersion))
				{
					result["neoforge"] = instance.LoaderVersion;
				}

				break;
		}

		return result;
	}

	private static string? LoaderId(GameInstance instance) => instance.EffectiveLoader switch
	{
		LoaderKind.Fabric when !string.IsNullOrEmpty(instance.LoaderVersion) => "fabric-" + instance.LoaderVersion,
		LoaderKind.Forge when !string.IsNullOrEmpty(instance.LoaderVersion) => "forge-" + instance.LoaderVersion,
		LoaderKind.NeoForge when !string.IsNullOrEmpty(instance.LoaderVersion) => "neoforge-" + instance.LoaderVersion,
		_ => null
	};

	/// <summary>
	/// Checks an archive on disk against the format's required entries and returns warnings rather
	/// than throwing for I/O, corrupt zip or bad JSON errors.
	/// </summary>
	internal static string[] Validate(string path, ModpackExportFormat format)
	{
		var warnings = new List<string>();
		try
		{
			using var zip = System.IO.Compression.ZipFile.OpenRead(path);
			// The name set is case-insensitive, so the presence checks below ignore case just as
			// the overrides prefix tests do.
			var names = zip.Entries.Select(entry => entry.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
			if (format == ModpackExportFormat.Mrpack)
			{
				var index = zip.GetEntry("modrinth.index.json");
				if (index is null)
				{
					warnings.Add("缺少 modrinth.index.json。");
					return warnings.ToArray();
				}

				using var stream = index.Open();
				using var document = JsonDocument.Parse(stream);
				var root = document.RootElement;
				if (!root.TryGetProperty("files", out var files))
				{
					warnings.Add("清单缺少 files 数组。");
				}
				else
				{
					var missing = 0;
					foreach (var file in files.EnumerateArray())
					{
						// A missing or null path becomes an empty string, and the overrides lookup
						// below then tests the bare prefix.
						var filePath = file.TryGetProperty("path", out var pathElement) ? pathElement.GetString() ?? "" : "";
						var hasDownload = file.TryGetProperty("downloads", out var downloads)
						                  && downloads.ValueKind == JsonValueKind.Array && downloads.GetArrayLength() > 0;
						if (!hasDownload)
						{
							missing++;
						}

						if (filePath.StartsWith("overrides/", StringComparison.OrdinalIgnoreCase))
						{
							warnings.Add("files 中出现 overrides 路径：" + filePath);
						}

						// A file entry without a download must be backed by a bundled copy at the
						// same path under overrides/.
						if (!hasDownload && !names.Contains("overrides/" + filePath))
						{
							warnings.Add("文件既不可下载也不在 overrides 中：" + filePath);
						}
					}

					if (missing > 0)
					{
						warnings.Add($"{missing} 个 files 条目缺少 downloads 地址。");
					}
				}

				// The writers only create file entries, so this flags archives built elsewhere
				// that carry directory entries.
				foreach (var name in names)
				{
					if (name.StartsWith("overrides/", StringComparison.OrdinalIgnoreCase) && name.EndsWith('/'))
					{
						warnings.Add("overrides 含目录条目：" + name);
					}
				}
			}
			else if (format == ModpackExportFormat.CurseForge)
			{
				if (!names.Contains("manifest.json"))
				{
					warnings.Add("缺少 manifest.json。");
				}

				if (!names.Any(name => name.StartsWith("overrides/", StringComparison.OrdinalIgnoreCase)))
				{
					warnings.Add("没有 overrides 内容。");
				}
			}
			else
			{
				if (!names.Contains("mmc-pack.json"))
				{
					warnings.Add("缺少 mmc-pack.json。");
				}

				if (!names.Contains("instance.cfg"))
				{
					warnings.Add("缺少 instance.cfg。");
				}
			}
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
		{
			warnings.Add("自检失败：" + exception.Message);
		}

		// Duplicate messages, such as the same path flagged twice, collapse into one.
		return warnings.Distinct().ToArray();
	}

	/// <summary>
	/// Cleanup errors are swallowed so that a leftover temp file neither hides the exception that
	/// caused the cleanup nor fails an export that already succeeded.
	/// </summary>
	private static void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}
}
