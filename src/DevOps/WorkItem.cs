/*
 * Plain data carriers for DevOps work item calls: a batch of work items tagged with a session
 * string, the outcome of one action with its item and message, and attachments described either by
 * a stream or by a URL and identifiers.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace EvreTix.Core.Common.DevOps;

public class WorkItemResponse
{
    public string Session { get; set; }
    public List<WorkItem>? WorkItems { get; set; }
}

public class DevOpsActionResponse
{
    public bool Success { get; set; }
    public WorkItem? Item { get; set; }
    public string? Message { get; set; }
}

public class DevOpsAttachment
{
    public string Name { get; set; }
    public Stream Content { get; set; }
    public string Url { get; set; }
    public string Comment { get; set; }
}

public class DevOpsAttachmentRequest
{
    public string Url { get; set; }
    public string FileName { get; set; }
    public Guid ProjectGuid { get; set; }
    public Guid AttachmentGuid { get; set; }
}
