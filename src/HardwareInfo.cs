/*
 * Records holding detected hardware details, plus two properties that format memory and GPU names
 * for display.
 */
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
        /// 1536 MB displays as about 1.5 GB.
        /// </summary>
        public string Ram => $"{RamMb} MB（约 {RamMb / 1024.0:0.#} GB）";
        public string GpuText => Gpus.Length > 0
            ? string.Join(" / ", Gpus.Select(gpu => gpu.Name))
            : "未检测到显卡";
    }
}
