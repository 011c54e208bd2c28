using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>一场游戏的记录。</summary>
internal sealed record PlaySession(
    string InstanceId,
    string InstanceName,
    DateTimeOffset StartedAt,
    int Minutes,
    int ExitCode,
    bool Crash);

/// <summary>按年汇总的总时长（分钟）、启动次数与崩溃次数。</summary>
internal sealed record YearTotal(int Minutes, int Launches, int Crashes);
