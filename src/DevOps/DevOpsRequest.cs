/*
 * Plain request shapes for the DevOps work-item calls, with no behaviour of their own.
 * WorkItemFilterRequest carries paging and filters, with PageIndex starting at 0 and PageSize at
 * 20 unless set. DevOpsActionRequest carries one work item's id, title, description, type,
 * priority, source issue and attachments.
 */
using EvreTix.Core.Common.Enums;

namespace EvreTix.Core.Common.DevOps;

/// <summary>
/// Filters for ListItems; with Session set, only PageIndex and PageSize are used.
/// </summary>
public class WorkItemFilterRequest
{
    public string Session { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; } = 20;
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string Assignee { get; set; }
    public string SourceIssue { get; set; }
    public string Title { get; set; }
}

public class DevOpsActionRequest
{
    public int Id { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public DevOpsItemType Type { get; set; }
    public int Priority { get; set; }
    public string SourceIssue { get; set; }
    public List<DevOpsAttachment> Attachments { get; set; }
}
