// Stands in for the Azure DevOps Services work-item tracking service: work items (with their revisions),
// attachments and comments kept in memory per base URL (organization) and project, shared by every client
// made in the process. Failures are thrown as the service's HTTP answers (400 / 404).
using System.Collections.Concurrent;
using System.Net;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    internal class DevOpsStore
    {
        static readonly ConcurrentDictionary<string, DevOpsStore> _stores = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every project gets this fixed set of types; the service takes the types from each
        /// project's process, so other type names it would accept are refused here.
        /// </summary>
        static readonly string[] _types = { "Epic", "Feature", "User Story", "Bug", "Task" };

        readonly object _lock = new();
        readonly string _baseUrl;
        readonly Dictionary<string, Guid> _projects = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, Item> _items = new();
        readonly Dictionary<Guid, (string Url, byte[] Content)> _attachments = new();
        int _lastId;
        int _lastCommentId;
        DateTime _clock;

        class Item
        {
            public int Id;
            public string Project;
            public string Url;
            public readonly List<(Dictionary<string, object> Fields, List<WorkItemRelation> Relations)> Revisions = new();
            public readonly List<Comment> Comments = new();
            public Dictionary<string, object> Fields => Revisions[^1].Fields;
        }

        DevOpsStore(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        public static DevOpsStore For(string baseUrl) => _stores.GetOrAdd(baseUrl, b => new DevOpsStore(b));

        /// <summary>
        /// Errors surface as HttpRequestException with a status code; the service's .NET client
        /// raises VssServiceException types instead.
        /// </summary>
        public static HttpRequestException Fail(HttpStatusCode status, string message) => new(message, null, status);

        public WorkItemQueryResult Query(string wiql)
        {
            var query = WiqlQuery.Parse(wiql);
            lock (_lock)
            {
                var matches = query.Run(_items.Values.OrderBy(i => i.Id).Select(i => i.Fields));
                return new WorkItemQueryResult
                {
                    AsOf = Now(false),
                    WorkItems = matches.Select(f => new WorkItemReference { Id = (int)f["System.Id"], Url = _items[(int)f["System.Id"]].Url }).ToList()
                };
            }
        }

        public WorkItem Get(string project, int id, IEnumerable<string> fields, DateTime? asOf, WorkItemExpand? expand)
        {
            lock (_lock)
            {
                var item = Find(project, id);
                var revision = item.Revisions.LastOrDefault(r => asOf == null || (DateTime)r.Fields["System.ChangedDate"] <= asOf);
                if (revision.Fields == null)
                {
                    throw Fail(HttpStatusCode.NotFound, $"Work item {id} does not exist at {asOf:O}.");
                }
                var links = new Dictionary<string, ReferenceLink> { ["self"] = new ReferenceLink { Href = item.Url } };
                if (revision.Fields.TryGetValue("System.Parent", out var parent))
                {
                    links["parent"] = new ReferenceLink { Href = _items[(int)parent].Url };
                }
                var wanted = fields?.ToHashSet(StringComparer.OrdinalIgnoreCase);
                return new WorkItem
                {
                    Id = item.Id,
                    Url = item.Url,
                    Fields = revision.Fields.Where(f => wanted == null || wanted.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value),
                    Relations = (expand ?? WorkItemExpand.None).HasFlag(WorkItemExpand.Relations) ? revision.Relations.Select(Copy).ToList() : null,
                    Links = new ReferenceLinks { Links = links }
                };
            }
        }

        public WorkItem Create(JsonPatchDocument document, string project, string type)
        {
            if (string.IsNullOrEmpty(project)) { throw Fail(HttpStatusCode.NotFound, "A project name is required."); }
            type = _types.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase))
                ?? throw Fail(HttpStatusCode.NotFound, $"Work item type {type} does not exist.");
            int id;
            lock (_lock)
            {
                // An unknown project is created on first use; the service answers 404 for a
                // project that does not exist.
                if (!_projects.TryGetValue(project, out var guid))
                {
                    _projects[project] = guid = Guid.NewGuid();
                }
                var fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var relations = new List<WorkItemRelation>();
                var parent = Apply(document, fields, relations);
                if (string.IsNullOrWhiteSpace(fields.GetValueOrDefault("System.Title") as string))
                {
                    throw Fail(HttpStatusCode.BadRequest, "The field 'Title' cannot be empty.");
                }
                id = ++_lastId;
                fields["System.Id"] = id;
                fields["System.WorkItemType"] = type;
                fields["System.TeamProject"] = _projects.Keys.First(p => string.Equals(p, project, StringComparison.OrdinalIgnoreCase));
                fields["System.State"] = "New";
                var item = new Item { Id = id, Project = project, Url = $"{_baseUrl}/{guid}/_apis/wit/workItems/{id}" };
                Commit(item, fields, relations, parent);
                _items[id] = item;
            }
            return Get(null, id, null, null, WorkItemExpand.Relations);
        }

        public WorkItem Update(JsonPatchDocument document, string project, int id)
        {
            lock (_lock)
            {
                var item = Find(project, id);
                var fields = new Dictionary<string, object>(item.Fields, StringComparer.OrdinalIgnoreCase);
                var relations = item.Revisions[^1].Relations.Select(Copy).ToList();
                var parent = Apply(document, fields, relations);
                Commit(item, fields, relations, parent);
            }
            return Get(null, id, null, null, WorkItemExpand.Relations);
        }

        public AttachmentReference AddAttachment(string fileName, byte[] content)
        {
            if (string.IsNullOrEmpty(fileName)) { throw Fail(HttpStatusCode.BadRequest, "A file name is required."); }
            var id = Guid.NewGuid();
            var url = $"{_baseUrl}/_apis/wit/attachments/{id}?fileName={Uri.EscapeDataString(fileName)}";
            lock (_lock)
            {
                _attachments[id] = (url, content);
            }
            return new AttachmentReference { Id = id, Url = url };
        }

        public byte[] GetAttachment(Guid project, Guid id)
        {
            lock (_lock)
            {
                if (!_projects.ContainsValue(project) || !_attachments.TryGetValue(id, out var attachment))
                {
                    throw Fail(HttpStatusCode.NotFound, $"Attachment {id} was not found.");
                }
                return attachment.Content;
            }
        }

        public CommentList Comments(Guid project, int workItemId)
        {
            lock (_lock)
            {
                var comments = FindByGuid(project, workItemId).Comments
                    .Select(c => new Comment { Id = c.Id, Text = c.Text, CreatedDate = c.CreatedDate }).ToList();
                return new CommentList { TotalCount = comments.Count, Comments = comments };
            }
        }

        public Comment AddComment(Guid project, int workItemId, string text)
        {
            if (string.IsNullOrEmpty(text)) { throw Fail(HttpStatusCode.BadRequest, "A comment needs text."); }
            lock (_lock)
            {
                var comment = new Comment { Id = ++_lastCommentId, Text = text, CreatedDate = Now(true) };
                FindByGuid(project, workItemId).Comments.Add(comment);
                return new Comment { Id = comment.Id, Text = text, CreatedDate = comment.CreatedDate };
            }
        }

        // A moment later than every earlier one, so revisions and query snapshots order strictly.
        DateTime Now(bool tick)
        {
            var now = DateTime.UtcNow;
            if (now > _clock) { _clock = now; }
            else if (tick) { _clock = _clock.AddTicks(1); }
            return _clock;
        }

        Item Find(string project, int id)
        {
            if (!_items.TryGetValue(id, out var item) || (project != null && !string.Equals(item.Project, project, StringComparison.OrdinalIgnoreCase)))
            {
                throw Fail(HttpStatusCode.NotFound, $"Work item {id} does not exist, or you do not have permissions to read it.");
            }
            return item;
        }

        Item FindByGuid(Guid project, int id)
        {
            var name = _projects.FirstOrDefault(p => p.Value == project).Key
                ?? throw Fail(HttpStatusCode.NotFound, $"Project {project} does not exist.");
            return Find(name, id);
        }

        // Adds the new revision; a newly set parent gets the reverse link and a revision of its own.
        void Commit(Item item, Dictionary<string, object> fields, List<WorkItemRelation> relations, Item parent)
        {
            fields["System.ChangedDate"] = Now(true);
            item.Revisions.Add((fields, relations));
            if (parent != null)
            {
                var parentFields = new Dictionary<string, object>(parent.Fields, StringComparer.OrdinalIgnoreCase) { ["System.ChangedDate"] = Now(true) };
                var parentRelations = parent.Revisions[^1].Relations.Select(Copy).ToList();
                parentRelations.Add(new WorkItemRelation { Rel = "System.LinkTypes.Hierarchy-Forward", Url = item.Url, Attributes = new Dictionary<string, object>() });
                parent.Revisions.Add((parentFields, parentRelations));
            }
        }

        // Applies the patch to copies of the fields and relations; answers the parent newly linked, if any.
        Item Apply(JsonPatchDocument document, Dictionary<string, object> fields, List<WorkItemRelation> relations)
        {
            if (document == null || document.Count == 0) { throw Fail(HttpStatusCode.BadRequest, "The patch document is empty."); }
            Item parent = null;
            foreach (var op in document)
            {
                if (op.Path != null && op.Path.StartsWith("/fields/", StringComparison.OrdinalIgnoreCase) && op.Path.Length > 8)
                {
                    var name = op.Path.Substring(8);
                    if (op.Operation == Operation.Remove || op.Value == null)
                    {
                        fields.Remove(name);
                    }
                    else if (name.Equals("Microsoft.VSTS.Common.Priority", StringComparison.OrdinalIgnoreCase))
                    {
                        fields[name] = int.TryParse(op.Value.ToString(), out var priority) ? priority
                            : throw Fail(HttpStatusCode.BadRequest, $"'{op.Value}' is not a valid priority.");
                    }
                    else
                    {
                        // All fields except priority are kept as strings; the service checks each
                        // value against the field's type, such as a date or a number.
                        fields[name] = op.Value.ToString();
                    }
                }
                else if (op.Path == "/relations/-" && op.Operation == Operation.Add && op.Value != null)
                {
                    var value = JObject.FromObject(op.Value);
                    var relation = new WorkItemRelation
                    {
                        Rel = (string)value["rel"],
                        Url = (string)value["url"],
                        Attributes = value["attributes"]?.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>()
                    };
                    if (relation.Rel == "System.LinkTypes.Hierarchy-Reverse")
                    {
                        parent = _items.Values.FirstOrDefault(i => string.Equals(i.Url, relation.Url, StringComparison.OrdinalIgnoreCase))
                            ?? throw Fail(HttpStatusCode.BadRequest, $"The parent {relation.Url} is not a work item.");
                        if (fields.ContainsKey("System.Parent")) { throw Fail(HttpStatusCode.BadRequest, "A work item can have only one parent."); }
                        fields["System.Parent"] = parent.Id;
                    }
                    else if (relation.Rel == "AttachedFile" && !_attachments.Values.Any(a => a.Url == relation.Url))
                    {
                        throw Fail(HttpStatusCode.BadRequest, $"The attachment {relation.Url} was not uploaded.");
                    }
                    else if (string.IsNullOrEmpty(relation.Rel) || string.IsNullOrEmpty(relation.Url))
                    {
                        throw Fail(HttpStatusCode.BadRequest, "A relation needs rel and url.");
                    }
                    relations.Add(relation);
                }
                else
                {
                    // Only /fields/ paths and appending a relation are supported; the service also
                    // accepts other operations, such as test on /rev or removing
                    // /relations/{index}, which this stub refuses.
                    throw Fail(HttpStatusCode.BadRequest, $"The patch operation {op.Operation} {op.Path} is not supported.");
                }
            }
            return parent;
        }

        static WorkItemRelation Copy(WorkItemRelation r) => new() { Rel = r.Rel, Url = r.Url, Attributes = new Dictionary<string, object>(r.Attributes) };
    }
}
