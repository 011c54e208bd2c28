/*
 * Manages Minecraft pack folders on disk: it lists packs, imports ZIP files, and moves packs
 * between an active folder and a hidden removed folder beside it. Read walks one of the two
 * folders and hands each entry to AddPack. AddPack keeps only directories and .zip files, and for
 * non-shader ZIPs it reads the description through ReadPackFormat. MoveOut puts each pack in its
 * own fresh GUID subfolder of the removed folder, and Restore moves it back and then tries to
 * delete that subfolder. Imports copy the source to a staging file inside the active folder, check
 * it, and then rename it into place.
 */
using System.IO;
using System.IO.Compression;

namespace IxmeTia;

/// <summary>
/// IxmeTia 的本地资源包管理类。
/// 
/// 功能：
/// - 读取资源包列表（启用 / 已移出）
/// - 导入资源包（ZIP）
/// - 移出 / 恢复资源包
/// - 经临时文件导入 ZIP
/// </summary>
internal sealed class LocalPacks
{
    #region 常量
    
    /// <summary>pack.mcmeta 文件的最大大小 (64KB)</summary>
    private const int MaxMcmetaSize = 65536;
    
    #endregion 常量

    #region 属性
    
    /// <summary>启用的资源包目录</summary>
    public string ActiveDirectory { get; }
    
    /// <summary>已移出的资源包目录</summary>
    public string RemovedDirectory { get; }
    
    #endregion 属性
    
    #region 构造函数
    
    /// <summary>
    /// LocalPacks 的构造函数
    /// </summary>
    /// <param name="gameDirectory">Minecraft 的游戏目录</param>
    /// <param name="folderName">资源包的文件夹名</param>
    public LocalPacks(string gameDirectory, string folderName)
    {
        ActiveDirectory = Path.Combine(gameDirectory, folderName);
        // The removed folder sits beside the active one with a dot-prefixed name, so the folder
        // name resourcepacks gives .ixmetia-removed-resourcepacks.
        RemovedDirectory = Path.Combine(gameDirectory, ".ixmetia-removed-" + folderName);
    }
    
    #endregion 构造函数
    
    #region 公共方法

    /// <summary>
    /// 读取资源包列表
    /// </summary>
    /// <param name="removed">读取已移出的包时为 true</param>
    /// <param name="shaders">光影包时为 true</param>
    /// <returns>资源包数组（按文件名排序）</returns>
    public LocalPack[] Read(bool removed, bool shaders)
    {
        List<LocalPack> result = [];
        
        if (removed)
        {
            if (Directory.Exists(RemovedDirectory))
            {
                // Removed packs sit one level deeper, inside the GUID subfolders made by MoveOut,
                // so the entries of every subfolder are enumerated rather than the top level.
                foreach (string directory in Directory.EnumerateDirectories(RemovedDirectory))
                {
                    foreach (string path in Directory.EnumerateFileSystemEntries(directory))
                    {
                        AddPack(result, path, shaders, true);
                    }
                }
            }
        }
        // A folder the game has not made yet (a new instance, an old world) holds no packs.
        else if (Directory.Exists(ActiveDirectory))
        {
            foreach (string path in Directory.EnumerateFileSystemEntries(ActiveDirectory))
            {
                AddPack(result, path, shaders, false);
            }
        }
        
        // The case-insensitive sort makes the list order independent of the order in which the
        // file system enumerates entries.
        return result.OrderBy(pack => pack.FileName, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
    
    /// <summary>
    /// 读取 pack.mcmeta
    /// </summary>
    public static string? ReadPackFormat(string zipPath)
    {
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            // The exact-name lookup runs first. The scan of all entries is a fallback for a root
            // file that differs only in case, such as PACK.MCMETA, and comparing FullName means
            // nested copies are never matched.
            ZipArchiveEntry? entry = archive.GetEntry("pack.mcmeta")
                ?? archive.Entries.FirstOrDefault(item =>
                    item.FullName.Equals("pack.mcmeta", StringComparison.OrdinalIgnoreCase));

            // Entries whose recorded uncompressed Length is over 64 KB are rejected before any of
            // their data is read into memory.
            if (entry is null || entry.Length > MaxMcmetaSize)
            {
                return null;
            }

            using StreamReader reader = new(entry.Open());
            return PackFormatMap.ReadPackDescription(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
        {
            // Locked, unreadable or corrupt archives give null just as a missing pack.mcmeta does,
            // so one bad file still lets Read list the rest.
            return null;
        }
    }

    /// <summary>
    /// 导入资源包
    /// </summary>
    /// <param name="source">导入来源的文件路径</param>
    /// <param name="shaders">光影包时为 true</param>
    /// <param name="cancellationToken">取消令牌</param>
    public async Task ImportAsync(string source, bool shaders, CancellationToken cancellationToken)
    {
        if (Directory.Exists(source))
        {
            throw new InvalidDataException("请选择 ZIP 文件，文件夹资源包可直接复制到资源包目录。");
        }

        await ImportZipAsync(source, shaders, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 移出资源包
    /// </summary>
    /// <param name="pack">要移出的资源包信息</param>
    public void MoveOut(LocalPack pack)
    {
        // A fresh GUID subfolder for every move lets two packs with the same file name sit in the
        // removed area without clashing.
        string removedSpace = Path.Combine(RemovedDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(removedSpace);
        
        if (pack.IsFolder)
        {
            Directory.Move(pack.Path, Path.Combine(removedSpace, pack.FileName));
        }
        else
        {
            File.Move(pack.Path, Path.Combine(removedSpace, pack.FileName));
        }
    }
    
    /// <summary>
    /// 恢复资源包
    /// </summary>
    /// <param name="pack">要恢复的资源包信息</param>
    public void Restore(LocalPack pack)
    {
        Directory.CreateDirectory(ActiveDirectory);
        string fullPath = Path.Combine(ActiveDirectory, pack.FileName);
        
        // Restoring never overwrites: an existing file or folder of the same name raises
        // IOException before anything is moved.
        if (File.Exists(fullPath) || Directory.Exists(fullPath))
        {
            throw new IOException("此目录已存在同名文件。");
        }
        
        if (pack.IsFolder)
        {
            Directory.Move(pack.Path, fullPath);
        }
        else
        {
            File.Move(pack.Path, fullPath);
        }
        
        try
        {
            // This removes the GUID subfolder that held the pack. A non-recursive Directory.Delete
            // fails if anything is left inside, and that failure is ignored because the pack is
            // already back.
            Directory.Delete(Path.GetDirectoryName(pack.Path)!);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // 清理失败时忽略
        }
    }
    
    #endregion 公共方法
    
    #region 私有方法
    
    /// <summary>
    /// 读取资源包信息
    /// </summary>
    private static void AddPack(List<LocalPack> result, string path, bool shaders, bool removed)
    {
        bool isDirectory = Directory.Exists(path);
        // Only directories and files ending in .zip count as packs, and all other entries are
        // skipped silently.
        if (!isDirectory && !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        
        FileSystemInfo info = isDirectory ? new DirectoryInfo(path) : new FileInfo(path);
        long size = isDirectory ? 0 : ((FileInfo)info).Length;
        string? packFormat = null;
        
        // Shader packs and folder packs skip reading pack.mcmeta, so their PackFormat stays null
        // and folders report size 0.
        if (!shaders && !isDirectory)
        {
            packFormat = ReadPackFormat(path);
        }
        
        result.Add(new LocalPack(path, info.Name, isDirectory, false, size, removed)
        {
            PackFormat = packFormat
        });
    }

    /// <summary>
    /// 导入 ZIP 文件
    /// </summary>
    private async Task ImportZipAsync(string source, bool shaders, CancellationToken cancellationToken)
    {
        // The extension is checked before anything is written, so a non-ZIP source leaves no
        // staging file behind.
        if (!Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("请选择 ZIP 文件。");
        }

        Directory.CreateDirectory(ActiveDirectory);
        string destination = Path.Combine(ActiveDirectory, Path.GetFileName(source));
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            throw new IOException("此目录已存在同名文件。");
        }

        // Staging in the destination folder keeps the final File.Move a rename on one volume. The
        // name ends in .tmp rather than .zip, so Read ignores a copy still in progress.
        string staging = Path.Combine(ActiveDirectory, $".ixmetia-import-{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails rather than reuse an existing staging name. The using blocks close
            // the output before the archive is reopened for the check.
            await using (FileStream output = new(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            await using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
            {
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            using (ZipArchive archive = ZipFile.OpenRead(staging))
            {
                // Shader ZIPs pass without a content check, while resource packs need pack.mcmeta
                // at the archive root. A file that is not a valid ZIP makes OpenRead throw here.
                if (!shaders && archive.GetEntry("pack.mcmeta") is null &&
                    !archive.Entries.Any(entry => entry.FullName.Equals("pack.mcmeta", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException("此 ZIP 不是资源包（缺少 pack.mcmeta）。");
                }
            }

            // This last cancellation check before the move means a cancelled import never lands in
            // the active folder.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(staging, destination);
        }
        finally
        {
            // After a successful move the staging path is gone and File.Delete does nothing. After
            // any failure it removes the partial copy.
            try { File.Delete(staging); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // 清理失败时忽略
            }
        }
    }

    #endregion 私有方法
}
