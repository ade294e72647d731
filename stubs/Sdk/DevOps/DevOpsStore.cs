// Stands in for the Azure DevOps Services work-item tracking service: work items, attachments and comments
// kept in memory per base URL (organization) and project, shared by every client made in the process.
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    internal class DevOpsStore
    {
        public static DevOpsStore For(string baseUrl) => throw new NotImplementedException();
        public WorkItemQueryResult Query(string wiql) => throw new NotImplementedException();
        public WorkItem Get(string project, int id, IEnumerable<string> fields, DateTime? asOf, WorkItemExpand? expand) => throw new NotImplementedException();
        public WorkItem Create(JsonPatchDocument document, string project, string type) => throw new NotImplementedException();
        public WorkItem Update(JsonPatchDocument document, string project, int id) => throw new NotImplementedException();
        public AttachmentReference AddAttachment(string fileName, byte[] content) => throw new NotImplementedException();
        public byte[] GetAttachment(Guid project, Guid id) => throw new NotImplementedException();
        public CommentList Comments(Guid project, int workItemId) => throw new NotImplementedException();
        public Comment AddComment(Guid project, int workItemId, string text) => throw new NotImplementedException();
    }
}
