using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>CurseForge 原生 <c>.zip</c> 整合包清单（<c>manifest.json</c>）。</summary>
/// <remarks>
/// CurseForge 不直接给出文件下载地址，清单只按标识引用文件，因此这里
/// 只描述清单本身，不做任何网络访问。
/// 模组/版本/加载器信息见 <see href="https://support.curseforge.com/support/solutions/articles/9000197317-curseforge-modpack-manifest-format"/>。
/// </remarks>
internal sealed record CurseManifest(string Name, string Version, LoaderKind Loader,
    string LoaderVersion, CurseFileRef[] Files);

/// <summary>清单里一个需要从 CurseForge 下载的文件。</summary>
/// <remarks>CurseForge 清单按数字标识引用文件：项目（模组页面）与具体文件版本是两个独立标识。</remarks>
internal sealed record CurseFileRef(long ProjectId, long FileId, bool Required);
