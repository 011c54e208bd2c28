/*
 * Records for the comment board: one comment with ready-made display strings, and one page of
 * comments with a paging cursor and an open flag.
 */
namespace IxmeTia;

/// <summary>留言区的一条留言：后端 v1/comments 的记录，也是留言列表显示的一项。</summary>
internal sealed record AppComment(string Id, string Author, string Body, DateTimeOffset CreatedAt,
    bool Pending = false)
{
    /// <summary>
    /// A blank or whitespace-only author shows the anonymous-player label.
    /// </summary>
    public string AuthorText => string.IsNullOrWhiteSpace(Author) ? "匿名玩家" : Author;
    /// <summary>
    /// A default timestamp gives empty text; otherwise local time as year-month-day hour:minute.
    /// </summary>
    public string TimeText => CreatedAt == default ? "" : CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    /// <summary>刚发出、等待审核的留言只在本机列表里显示这一标记。</summary>
    public string StateText => Pending ? "审核中" : "";
}

/// <summary>
/// 留言的一页，从新到旧。Next 是下一页的游标，没有更多时为空；Open 为 false 时留言区暂停发言。
/// </summary>
internal sealed record AppCommentPage(AppComment[] Items, string? Next = null, bool Open = true);
