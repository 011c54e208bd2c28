using System.Diagnostics;

namespace IxmeTia;

// 正在运行的游戏：进程与它使用的游戏目录。
internal sealed record RunningGame(Process Process, string Directory);
