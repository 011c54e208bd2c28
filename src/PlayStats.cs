/*
 * Stores play sessions in a JSON file and builds yearly reports from it. RecordSession loads the
 * stored state, appends one session, trims the list to the newest 1200, adds to a running total
 * for the session's start year, and writes everything back. Build reads the same state and filters
 * sessions to one year for the monthly, top-instance, recent and badge figures. Its all-time
 * totals come from the per-year sums instead, which still count sessions that were trimmed from
 * the list.
 */
using System.IO;
using System.Text.Json;

namespace IxmeTia;

/// <summary>年度游玩报告的共用数据：会话列表与历年汇总，存于启动器数据目录的 stats.json。</summary>
internal sealed record PlayReport(int Year, int TotalMinutes, int Launches, int Crashes,
    int[] MonthlyMinutes, int[] MonthlyLaunches,
    (string Name, int Minutes, int Launches)[] TopInstances,
    PlaySession[] Recent, (string Title, string Detail)[] Badges,
    int AllTimeMinutes, int AllTimeLaunches);

internal static class PlayStats
{
    /// <summary>
    /// Only the session list is capped, not the Years totals, so a year's report totals can fall
    /// below its YearTotal once older sessions are dropped.
    /// </summary>
    private const int MaxSessions = 1200;

    private sealed class State
    {
        public int Version { get; set; } = 1;
        public List<PlaySession> Sessions { get; set; } = new();
        public Dictionary<string, YearTotal> Years { get; set; } = new();
    }

    private static string FilePath => Path.Combine(LauncherData.Root, "stats.json");

    /// <summary>登记一段游玩会话；读写错误会被忽略，不影响启动器的正常使用。</summary>
    public static void RecordSession(GameInstance instance, DateTime startedUtc, int minutes, int exitCode, bool crash)
    {
        try
        {
            // With forSave set, a read failure reaches the catch below, so the method returns
            // without saving.
            var state = Load(forSave: true);
            var session = new PlaySession(instance.Id.ToString("N"), instance.Name,
                new DateTimeOffset(startedUtc, TimeSpan.Zero), minutes, exitCode, crash);
            state.Sessions.Add(session);
            if (state.Sessions.Count > MaxSessions)
            {
                // Drops the oldest entries from the front, because sessions are appended in order.
                // For example, 1201 entries remove one.
                state.Sessions.RemoveRange(0, state.Sessions.Count - MaxSessions);
            }
            // StartedAt has a zero offset, so this is the UTC year and it matches the year filter
            // in Build.
            var year = session.StartedAt.Year.ToString();
            state.Years.TryGetValue(year, out var old);
            state.Years[year] = new YearTotal((old?.Minutes ?? 0) + minutes,
                (old?.Launches ?? 0) + 1, (old?.Crashes ?? 0) + (crash ? 1 : 0));
            Save(state);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>构建某一年的报告；没有会话的年份给出全零汇总。</summary>
    public static PlayReport Build(int year)
    {
        var state = Load();
        var sessions = state.Sessions.Where(session => session.StartedAt.Year == year).ToArray();
        var monthlyMinutes = new int[12];
        var monthlyLaunches = new int[12];
        foreach (var session in sessions)
        {
            // Month runs from 1 to 12, so March goes to index 2.
            var month = Math.Clamp(session.StartedAt.Month - 1, 0, 11);
            monthlyMinutes[month] += session.Minutes;
            monthlyLaunches[month] += 1;
        }
        // Sessions are grouped by instance name, not Id, so two instances with the same name merge
        // into one entry.
        var top = sessions.GroupBy(session => session.InstanceName)
            .Select(group => (Name: group.Key, Minutes: group.Sum(item => item.Minutes), Launches: group.Count()))
            .OrderByDescending(item => item.Minutes).Take(5).ToArray();
        var recent = sessions.OrderByDescending(session => session.StartedAt).Take(10).ToArray();
        var totalMinutes = sessions.Sum(session => session.Minutes);
        var launches = sessions.Length;
        var crashes = sessions.Count(session => session.Crash);
        var badges = Badges(totalMinutes, launches, crashes);
        var allTimeMinutes = state.Years.Values.Sum(item => item.Minutes);
        var allTimeLaunches = state.Years.Values.Sum(item => item.Launches);
        return new PlayReport(year, totalMinutes, launches, crashes, monthlyMinutes, monthlyLaunches,
            top, recent, badges, allTimeMinutes, allTimeLaunches);
    }

    private static (string Title, string Detail)[] Badges(int minutes, int launches, int crashes)
    {
        var badges = new List<(string, string)>();
        // Only the higher hour badge is given. For example, 1500 minutes (25 hours) earns only the
        // 20-hour badge.
        if (minutes >= 100 * 60)
        {
            badges.Add(("资深旅人", "累计游玩超过 100 小时"));
        }
        else if (minutes >= 20 * 60)
        {
            badges.Add(("常驻玩家", "累计游玩超过 20 小时"));
        }
        if (launches >= 100)
        {
            badges.Add(("启动达人", "启动游戏超过 100 次"));
        }
        // The minimum of 5 launches keeps an empty year from earning the no-crash badge.
        if (crashes == 0 && launches >= 5)
        {
            badges.Add(("稳定如初", "本年度没有崩溃记录"));
        }
        if (minutes == 0)
        {
            badges.Add(("新手上路", "本年还没有游玩记录"));
        }
        return badges.ToArray();
    }

    private static State Load(bool forSave = false)
    {
        try
        {
            return !File.Exists(FilePath)
                ? new State()
                : JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new State();
        }
        catch (Exception ex) when (!forSave && ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable file yields an empty report; RecordSession gets the error instead, so
            // it never saves over a history it could not read.
            return new State();
        }
    }

    private static void Save(State state)
    {
        try
        {
            Directory.CreateDirectory(LauncherData.Root);
            // Writing to a side file and then moving it over stats.json leaves the previous file
            // intact if the write fails partway.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state));
            File.Move(tmp, FilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
