/*
 * Holds one sync server version entry, with display strings for its local time and size.
 */
using System;

namespace IxmeTia {
    // 同步服务端的一个版本条目。
    public sealed record SyncVersion(string Id, string Label, DateTimeOffset At, int Bytes) {
        public string TimeText => At.LocalDateTime.ToString("MM-dd HH:mm");
        /// <summary>
        /// 1536 bytes shows as 1.5 KB, while 1023 stays 1023 B.
        /// </summary>
        public string SizeText => Bytes >= 1024 ? $"{Bytes / 1024.0:0.#} KB" : $"{Bytes} B";
        public string MetaText => $"{TimeText} · {SizeText}";
    }
}
