namespace IxmeTia
{
    internal sealed record GpuInfo(string Name, string Driver);
    internal sealed record HardwareInfo(
        string Cpu,
        int RamMb,
        GpuInfo[] Gpus,
        string Os,
        bool HasDedicatedGpu)
    {
        /// <summary>
        /// Example: 16384 MB shows as "16384 MB（约 16 GB）"; 1536 MB gives "约 1.5 GB".
        /// </summary>
        public string Ram => $"{RamMb} MB（约 {RamMb / 1024.0:0.#} GB）";
        public string GpuText => Gpus.Length > 0
            ? string.Join(" / ", Gpus.Select(gpu => gpu.Name))
            : "未检测到显卡";
    }

    internal sealed record PerfItem(
        string Title,
        string Detail,
        PreflightLevel Level,
        PerfAction Action = PerfAction.None,
        string ActionLabel = "")
    {
        /// <summary>
        /// The action button appears only when an action other than None is given.
        /// </summary>
        public bool HasAction => Action != PerfAction.None;
        /// <summary>
        /// Any level other than Warning or Error, including unknown ones, is shown as passing.
        /// </summary>
        public string Icon => Level switch
        {
            PreflightLevel.Warning => "⚠",
            PreflightLevel.Error => "✖",
            _ => "✔"
        };
        public string Color => Level switch
        {
            PreflightLevel.Warning => "#E8C87A",
            PreflightLevel.Error => "#FF7A8A",
            _ => "#8FD18A"
        };
        public string Status => Level switch
        {
            PreflightLevel.Warning => "建议优化",
            PreflightLevel.Error => "必须修复",
            _ => "正常"
        };
    }
}
