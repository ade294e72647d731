// Stands in for the work-item models of the Azure DevOps client (Microsoft.TeamFoundationServer.Client),
// which NuGet does not serve here: only the types and members DevOpsService uses.
using Microsoft.VisualStudio.Services.WebApi;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class Wiql
    {
        public string Query { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }
        public string Url { get; set; }
    }

    public class WorkItemQueryResult
    {
        public IEnumerable<WorkItemReference> WorkItems { get; set; }
        public DateTime AsOf { get; set; }
    }

    /// <summary>
    /// In the client this enum is not flags: Links is 3 and All is 4 there.
    /// </summary>
    [Flags]
    public enum WorkItemExpand
    {
        None = 0,
        Relations = 1,
        Fields = 2,
        Links = 4,
        All = Relations | Fields | Links
    }

    public class WorkItemRelation
    {
        public string Rel { get; set; }
        public string Url { get; set; }
        public IDictionary<string, object> Attributes { get; set; }
    }

    public class WorkItem
    {
        public int? Id { get; set; }
        public string Url { get; set; }
        public IDictionary<string, object> Fields { get; set; }
        public IList<WorkItemRelation> Relations { get; set; }
        public ReferenceLinks Links { get; set; }
    }

    public class AttachmentReference
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
    }

    public class Comment
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public class CommentList
    {
        public int TotalCount { get; set; }
        public IEnumerable<Comment> Comments { get; set; }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class ReferenceLink
    {
        public string Href { get; set; }
    }

    public class ReferenceLinks
    {
        public IReadOnlyDictionary<string, ReferenceLink> Links { get; set; }
    }
}
