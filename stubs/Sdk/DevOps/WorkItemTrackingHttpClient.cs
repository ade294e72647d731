// Stands in for WorkItemTrackingHttpClient of the Azure DevOps client (Microsoft.TeamFoundationServer.Client),
// which NuGet does not serve here: only the calls DevOpsService makes, plus AddCommentAsync for a person's
// comment. Each call is served by the in-memory DevOps service (DevOpsStore) of the client's base URL.
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient : IDisposable
    {
        readonly DevOpsStore _store;

        public WorkItemTrackingHttpClient(Uri baseUrl, VssBasicCredential credentials)
        {
            if (baseUrl == null) { throw new ArgumentNullException(nameof(baseUrl)); }
            if (credentials == null) { throw new ArgumentNullException(nameof(credentials)); }
            // The credentials are never checked, so any user name or token reaches the store,
            // which is chosen by the base URL alone. The service would reject a bad token.
            _store = DevOpsStore.For(baseUrl.AbsoluteUri.TrimEnd('/'));
        }

        public Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql) => Task.FromResult(_store.Query(wiql?.Query));

        public Task<WorkItem> GetWorkItemAsync(int id, IEnumerable<string> fields = null, DateTime? asOf = null, WorkItemExpand? expand = null)
            => Task.FromResult(_store.Get(null, id, fields, asOf, expand));

        public Task<WorkItem> GetWorkItemAsync(string project, int id, IEnumerable<string> fields = null, DateTime? asOf = null, WorkItemExpand? expand = null)
            => Task.FromResult(_store.Get(project, id, fields, asOf, expand));

        public Task<List<WorkItem>> GetWorkItemsAsync(IEnumerable<int> ids, IEnumerable<string> fields = null, DateTime? asOf = null, WorkItemExpand? expand = null)
            => Task.FromResult(ids.Select(id => _store.Get(null, id, fields, asOf, expand)).ToList());

        public Task<WorkItem> CreateWorkItemAsync(JsonPatchDocument document, string project, string type)
            => Task.FromResult(_store.Create(document, project, type));

        public Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, string project, int id)
            => Task.FromResult(_store.Update(document, project, id));

        public async Task<AttachmentReference> CreateAttachmentAsync(Stream uploadStream, string fileName)
        {
            var ms = new MemoryStream();
            await uploadStream.CopyToAsync(ms);
            return _store.AddAttachment(fileName, ms.ToArray());
        }

        public Task<Stream> GetAttachmentContentAsync(Guid project, Guid id, string fileName = null)
            => Task.FromResult<Stream>(new MemoryStream(_store.GetAttachment(project, id)));

        public Task<CommentList> GetCommentsAsync(Guid project, int workItemId) => Task.FromResult(_store.Comments(project, workItemId));

        public Task<Comment> AddCommentAsync(string text, Guid project, int workItemId) => Task.FromResult(_store.AddComment(project, workItemId, text));

        public void Dispose()
        {
        }
    }
}
