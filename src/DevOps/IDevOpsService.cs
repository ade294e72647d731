/*
 * Declares work item operations over the TeamFoundation WorkItemTracking client: listing,
 * creating, updating and viewing items, uploading and downloading attachments, and reading
 * comments.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace EvreTix.Core.Common.DevOps
{
    public interface IDevOpsService
    {
        Task CreateEpicIfNotExist();
        Task<WorkItemResponse> ListItems(WorkItemFilterRequest request);
        Task<DevOpsActionResponse> CreateItem(DevOpsActionRequest request);
        Task<DevOpsActionResponse> UpdateItem(DevOpsActionRequest request);
        Task<WorkItem> ViewItem(int id, WorkItemExpand expand, List<string> fields = null);
        /// <summary>
        /// client defaults to null; a caller that already holds a WorkItemTrackingHttpClient can
        /// pass it in.
        /// </summary>
        Task<AttachmentReference> UploadAttachment(DevOpsAttachment request, WorkItemTrackingHttpClient client = null);
        Task<byte[]> DownloadAttachment(DevOpsAttachmentRequest attachment);
        Task<CommentList> GetCommentList(Guid projectGuid, int workitemId);
    }
}
