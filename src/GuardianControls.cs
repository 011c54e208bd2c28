/*
 * Enforces parental limits for the launcher. Settings come from a JSON file; if that file is
 * absent or unreadable, they come from a protected anchor copy, and failing that from built-in
 * defaults. Save writes both copies, so the anchor follows the latest control values. PINs are
 * kept only as salted PBKDF2-SHA256 hashes and are compared in constant time. Daily play is
 * tracked in a separate usage file keyed by the local date, which CanLaunch, RemainingMinutes and
 * the Describe methods measure against the configured limit.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Guardian / 家长模式：每日游戏时长上限 + 联机大厅、皮肤库、留言区的内容过滤。
//
// 存储（均位于启动器数据目录）：
//   1. 设置文件 guardian.json —— PIN 本身不落盘，仅存 PBKDF2 哈希 + 随机盐；
//   2. 「自保护锚点」guardian.lock —— DPAPI 绑定「当前 Windows 用户账号」的密文，
//      保存控件参数（不含 PIN）。设置文件缺失或无法解析时，从锚点恢复并强制开启家长模式。
//      注意：同一账号下的进程仍可直接读锚点密文，这是 DPAPI 的固有边界；
//   3. 每日游玩时长 guardian-usage.json —— 每次记录会话时累计。

namespace IxmeTia {
    /// <summary>
    /// Day holds a local date as yyyy-MM-dd; the default empty Day never equals Today(), so a fresh
    /// record counts as zero minutes played.
    /// </summary>
    internal sealed record GuardianUsage(string Day = "", int Minutes = 0, int Launches = 0);

    internal static class GuardianControls {
        /// <summary>
        /// HashPin always uses this count, so changing it makes every stored PinHash fail
        /// verification.
        /// </summary>
        private const int PinIterations = 120000;

        private static string FilePath => Path.Combine(LauncherData.Root, "guardian.json");
        private static string LockPath => Path.Combine(LauncherData.Root, "guardian.lock");

        // ---------- 设置读写（带自保护锚点）----------

        public static GuardianSettings Load() {
            // Null here covers an absent file, an I/O, access or JSON error, and a file holding
            // the JSON literal null.
            GuardianSettings? fromFile = ReadSettingsFile();
            if (fromFile is not null) return fromFile;

            // 设置文件缺失或被动过：用锚点恢复，并强制开启。
            GuardianAnchor? anchor = ReadAnchor();
            if (anchor is not null) {
                // The anchor stores no PIN, so PinHash and PinSalt come back as empty strings.
                return new GuardianSettings(true, anchor.DailyLimitMinutes, anchor.ReminderMinutes,
                    anchor.HideMultiplayer, anchor.HideSkins, anchor.HideComments, "", "");
            }
            // Defaults when nothing is on disk: disabled, unlimited (0 passes CanLaunch),
            // reminders every 60 minutes, multiplayer and comments hidden, skins shown, no PIN.
            return new GuardianSettings(false, 0, 60, true, false, true, "", "");
        }

        private static GuardianSettings? ReadSettingsFile() {
            try {
                if (!File.Exists(FilePath)) return null;
                return JsonSerializer.Deserialize<GuardianSettings>(File.ReadAllText(FilePath));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
                return null;
            }
        }

        public static bool Save(GuardianSettings settings) {
            // The anchor is written even if guardian.json fails, and its own errors are swallowed,
            // so the result reflects only the settings file.
            bool ok = WriteSettingsFile(settings);
            WriteAnchor(settings);
            return ok;
        }

        private static bool WriteSettingsFile(GuardianSettings settings) {
            try {
                Directory.CreateDirectory(LauncherData.Root);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(
                    settings, new JsonSerializerOptions { WriteIndented = true }));
                return true;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                return false;
            }
        }

        // ---------- 自保护锚点（DPAPI：仅当前 Windows 用户账号可解开）----------

        private static void WriteAnchor(GuardianSettings settings) {
            try {
                Directory.CreateDirectory(LauncherData.Root);
                var anchor = new GuardianAnchor(settings.Enabled, settings.DailyLimitMinutes,
                    settings.ReminderMinutes, settings.HideMultiplayer, settings.HideSkins, settings.HideComments);
                // The anchor copies every field except PinHash and PinSalt, and the protected
                // string becomes the file's whole text.
                File.WriteAllText(LockPath, Dpapi.Protect(JsonSerializer.Serialize(anchor)));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                               or CryptographicException or FormatException or PlatformNotSupportedException) {
                // 写锚点失败只是去掉一层加固，文件本身仍然有效。
            }
        }

        private static GuardianAnchor? ReadAnchor() {
            try {
                if (!File.Exists(LockPath)) return null;
                // Trim lets the blob still unprotect if the file picked up surrounding whitespace
                // or a trailing newline.
                string blob = Dpapi.Unprotect(File.ReadAllText(LockPath).Trim());
                return JsonSerializer.Deserialize<GuardianAnchor>(blob);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
                                              or FormatException or JsonException or PlatformNotSupportedException) {
                return null;
            }
        }

        // ---------- PIN ----------

        public static string HashPin(string pin, string saltBase64) {
            // A salt that is not Base64 throws FormatException here; VerifyPin catches it, but
            // other callers must pass valid Base64.
            byte[] salt = Convert.FromBase64String(saltBase64);
            // Example: pin "1234" becomes UTF-8 bytes and is stretched with the 16-byte salt
            // through 120000 HMAC-SHA256 rounds into a 32-byte key, returned as 44 Base64
            // characters.
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt,
                PinIterations, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(hash);
        }

        public static (string Salt, string Hash) CreatePin(string pin) {
            // A new random salt for every PIN means equal PINs hash differently; the caller must
            // persist both parts of the tuple.
            string salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            return (salt, HashPin(pin, salt));
        }

        public static bool VerifyPin(GuardianSettings settings, string pin) {
            if (!settings.HasPin || pin.Length == 0) return false;
            try {
                byte[] expected = Convert.FromBase64String(settings.PinHash);
                byte[] actual = Convert.FromBase64String(HashPin(pin, settings.PinSalt));
                // FixedTimeEquals takes the same time wherever the bytes differ and returns false
                // when the lengths differ.
                return CryptographicOperations.FixedTimeEquals(expected, actual);
            } catch (Exception ex) when (ex is FormatException or CryptographicException) {
                return false;
            }
        }

        // ---------- 每日时长 ----------

        private static GuardianUsage LoadUsage() {
            try {
                string path = Path.Combine(LauncherData.Root, "guardian-usage.json");
                if (!File.Exists(path)) return new GuardianUsage();
                // A file holding JSON null deserializes to null and is replaced by an empty
                // record.
                return JsonSerializer.Deserialize<GuardianUsage>(File.ReadAllText(path)) ?? new GuardianUsage();
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
                return new GuardianUsage();
            }
        }

        private static void SaveUsage(GuardianUsage usage) {
            try {
                Directory.CreateDirectory(LauncherData.Root);
                File.WriteAllText(Path.Combine(LauncherData.Root, "guardian-usage.json"), JsonSerializer.Serialize(usage));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // 用量统计丢一次不影响体验；上限只是软限制。
            }
        }

        /// <summary>
        /// Uses local time, so the day rolls over at local midnight and a clock change can start a
        /// new day.
        /// </summary>
        private static string Today() => DateTime.Now.ToString("yyyy-MM-dd");

        public static int TodayMinutes() {
            var usage = LoadUsage();
            // A record from an earlier day counts as 0, and negative stored minutes are clamped to
            // 0.
            return usage.Day == Today() ? Math.Max(0, usage.Minutes) : 0;
        }

        public static void RecordSession(int minutes) {
            var usage = LoadUsage();
            // On a new day the counters restart at zero before this session is added; yesterday's
            // 2 launches become Launches 1 after saving.
            if (usage.Day != Today()) usage = new GuardianUsage { Day = Today() };
            SaveUsage(usage with {
                Minutes = usage.Minutes + Math.Max(0, minutes),
                Launches = usage.Launches + 1,
            });
        }

        public static void ResetToday() {
            var usage = LoadUsage();
            // Only the minutes are cleared; the launch count carries over, even from a record
            // dated an earlier day.
            SaveUsage(new GuardianUsage { Day = Today(), Minutes = 0, Launches = usage.Launches });
        }

        /// <summary>返回 false（禁止启动）：家长模式开着且今日已玩满上限。</summary>
        public static bool CanLaunch(GuardianSettings settings, out int todayMinutes) {
            todayMinutes = TodayMinutes();
            // Launching is allowed when disabled, when the limit is 0 or less (unlimited), or when
            // played time is under the limit. With limit 60, 59 minutes returns true and 60
            // returns false.
            return !settings.Enabled || settings.DailyLimitMinutes <= 0
                || todayMinutes < settings.DailyLimitMinutes;
        }

        /// <summary>
        /// int.MaxValue stands for no limit; otherwise the result floors at 0, so a limit of 90
        /// with 100 played gives 0.
        /// </summary>
        public static int RemainingMinutes(GuardianSettings settings, int todayMinutes) =>
            settings.DailyLimitMinutes > 0
                ? Math.Max(0, settings.DailyLimitMinutes - todayMinutes)
                : int.MaxValue;

        public static string DescribeToday(GuardianSettings settings) {
            int played = TodayMinutes();
            if (!settings.Enabled) return $"家长模式未开启 · 今日已玩 {played} 分钟";
            string limit = settings.DailyLimitMinutes <= 0 ? "不限" : $"{settings.DailyLimitMinutes} 分钟";
            return $"家长模式已开启 · 今日已玩 {played} 分钟 / 上限 {limit}";
        }

        public static string Describe(GuardianSettings settings) {
            var sb = new StringBuilder();
            sb.AppendLine("青少年守护 / 家长模式");
            sb.AppendLine(settings.Enabled ? "状态：已开启" : "状态：未开启");
            sb.AppendLine(settings.DailyLimitMinutes <= 0
                ? "每日上限：不限"
                : $"每日上限：{settings.DailyLimitMinutes} 分钟");
            sb.AppendLine($"休息提醒：每 {settings.ReminderMinutes} 分钟");
            sb.AppendLine($"内容过滤：联机大厅 {(settings.HideMultiplayer ? "隐藏" : "显示")}，"
                        + $"皮肤库 {(settings.HideSkins ? "隐藏" : "显示")}，留言区 {(settings.HideComments ? "隐藏" : "显示")}");
            sb.AppendLine($"PIN 保护：{(settings.HasPin ? "已设置" : "未设置")}");
            sb.AppendLine(DescribeToday(settings));
            return sb.ToString();
        }

        /// <summary>
        /// Private nested shape used only for anchor serialization, so it cannot carry the PIN
        /// fields.
        /// </summary>
        private sealed record GuardianAnchor(bool Enabled, int DailyLimitMinutes, int ReminderMinutes,
                                             bool HideMultiplayer, bool HideSkins, bool HideComments);
    }
}
