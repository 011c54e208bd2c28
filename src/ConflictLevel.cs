namespace IxmeTia;

// 冲突问题的级别；Error 最大。
public enum ConflictLevel
{
    Info,
    Warning,
    Error
}
