/*
 * Copies or hard-links one version and its game data from another launcher's game directory into a
 * target game directory on a thread-pool thread. CopyInstanceAsync handles the version folder,
 * then each data folder that exists, then the loose files, passing each through CopyTree and
 * CopyFile. Failures are counted rather than thrown and go into one summary sent through report.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace IxmeTia;

/// <summary>
/// 导入器的文件搬运：复制 versions 版本文件夹 + libraries + mods/config/saves/资源包等游戏数据
/// 到方境自己的目录。硬链接模式使用 NTFS CreateHardLinkW，失败时回退为普通拷贝。
/// </summary>
internal static class MigrationCopier
{
    /// <summary>
    /// libraries is included so the copied version keeps the library files it needs alongside mods
    /// and world data.
    /// </summary>
    private static readonly string[] Directories = ["libraries", "mods", "config", "saves", "resourcepacks", "shaderpacks"];
    // 这些是源目录里存在时才搬运的散装文件。
    private static readonly string[] LooseFiles = ["options.txt", "servers.dat", "usercache.json"];

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string linkFileName, string existingFileName, nint securityAttributes);

    internal static async Task CopyInstanceAsync(
        string sourceGameDirectory,
        string targetGameDirectory,
        string versionFolder,
        bool hardLink,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        // Runs on a pool thread, so report is called off the UI thread; cancellation throws at the
        // next file and leaves already copied files in place.
        await Task.Run(() =>
        {
            Directory.CreateDirectory(targetGameDirectory);
            var copied = 0;
            var failed = 0;
            // 版本文件夹本身
            var sourceVersion = Path.Combine(sourceGameDirectory, "versions", versionFolder);
            if (Directory.Exists(sourceVersion))
                copied += CopyTree(sourceVersion, Path.Combine(targetGameDirectory, "versions", versionFolder), hardLink, report, ref failed, cancellationToken);
            // 游戏数据目录
            foreach (var directory in Directories)
            {
                var source = Path.Combine(sourceGameDirectory, directory);
                if (!Directory.Exists(source)) continue;
                copied += CopyTree(source, Path.Combine(targetGameDirectory, directory), hardLink, report, ref failed, cancellationToken);
            }
            // 选项/服务器列表/用户缓存是文件
            foreach (var looseFile in LooseFiles)
            {
                // Checked before each file so cancellation takes effect between copies.
                cancellationToken.ThrowIfCancellationRequested();
                var source = Path.Combine(sourceGameDirectory, looseFile);
                if (!File.Exists(source)) continue;
                report(looseFile);
                if (CopyFile(source, Path.Combine(targetGameDirectory, looseFile), hardLink)) copied++;
                else failed++;
            }
            // Final report states the copied count and adds the failure count only when some files
            // failed.
            report((hardLink ? $"已硬链接/复制 {copied} 个文件" : $"已复制 {copied} 个文件")
                + (failed > 0 ? $"，{failed} 个文件被占用或无权访问，未能复制" : ""));
        }, cancellationToken);
    }

    /// <summary>复制一棵目录树，返回复制的文件数；未能复制的计入 failed。</summary>
    private static int CopyTree(string source, string target, bool hardLink, Action<string> report, ref int failed, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(target);
        var copied = 0;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Relative paths keep the source layout, e.g. mods/sub/a.jar lands at
            // target/mods/sub/a.jar.
            var relative = Path.GetRelativePath(source, file);
            var destination = Path.Combine(target, relative);
            // Each file's parent folder is created first, since nested folders are not created by
            // the copy itself.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            report(Path.GetFileName(file));
            if (CopyFile(file, destination, hardLink)) copied++;
            else failed++;
        }
        return copied;
    }

    /// <summary>
    /// 先尝试 NTFS 硬链接，失败（跨卷/非 NTFS/目标已存在）时回退为普通拷贝。
    /// </summary>
    private static bool CopyFile(string source, string destination, bool hardLink)
    {
        // A hard link shares content with the source, so later edits to either affect both; if
        // linking fails, such as when the destination already exists or is on another volume, it
        // falls through to a plain copy.
        if (hardLink && CreateHardLinkW(destination, source, nint.Zero)) return true;
        try
        {
            // overwrite lets a repeated import replace earlier files. A file that fails to copy is
            // skipped and counted, so one locked file does not stop the rest.
            File.Copy(source, destination, overwrite: true);
            // A file copied after a failed link attempt still counts as copied.
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
