namespace IxmeTia;

// 侧栏与主页布局的顺序：按保存的顺序排列已知的键，保存里没有的（新加的入口）按默认顺序接在后面。
internal static class LayoutOrder
{
    /// <summary>
    /// Unknown and repeated saved keys are dropped, so a layout saved by another version never
    /// loses or doubles an entry.
    /// </summary>
    public static List<string> Resolve(IEnumerable<string> saved, IEnumerable<string> defaults)
    {
        var known = defaults.ToList();
        var order = saved.Where(known.Contains).Distinct().ToList();
        order.AddRange(known.Where(key => !order.Contains(key)));
        return order;
    }
}
