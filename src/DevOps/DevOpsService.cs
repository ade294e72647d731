/*
 * Keeps a fixed hierarchy of Azure DevOps work items (one epic, a web and an app feature under it,
 * and one user story under each feature), files bugs beneath those user stories, and lists,
 * updates, comments on and attaches files to them. The server URL, credentials, project name, item
 * titles and assignee all come from DevOpsOption. Each public method opens its own
 * WorkItemTrackingHttpClient and passes it down to private helpers, which find the hierarchy
 * through WIQL queries on title and parent. CreateEpicIfNotExist has to run before the lookups,
 * because GetFeature, GetUserStory and the bug listing throw or return null while the epic is
 * missing. ListItems returns the full list of matching bug ids as an encoded Session string, so
 * later pages are cut from that list without querying the server again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.HashHelper;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json;

namespace EvreTix.Core.Common.DevOps
{
    /// <summary>
    /// Holds no per-request state: every public method opens and disposes its own client, so the
    /// shared fields are only read after construction.
    /// </summary>
    public class DevOpsService : IDevOpsService
    {
        readonly IConfiguration _config;
        /// <summary>
        /// Supplies every configured value the queries and patches use: BaseUrl, Username, PAT,
        /// ProjectName, the epic, feature and user story titles, and AssignedTo.
        /// </summary>
        readonly IOptions<DevOpsOption> _option;
        readonly ILogger<DevOpsService> _logger;
        /// <summary>
        /// Built once from the Username and PAT option values and reused by every client this
        /// service opens.
        /// </summary>
        readonly VssBasicCredential _credential;
        readonly Uri _uri;
        public DevOpsService(
            IConfiguration config,
            IOptions<DevOpsOption> option,
            ILogger<DevOpsService> logger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _option = option ?? throw new ArgumentNullException(nameof(option));
            // The Uri and credential are built here from the option values as they are at
            // construction. A null BaseUrl makes the Uri constructor throw, and so does a relative
            // one, so the service cannot be created without a valid absolute base URL. The null
            // check on option must come before this line.
            _uri = new Uri(_option.Value.BaseUrl);
            _credential = new VssBasicCredential(_option.Value.Username, _option.Value.PAT);
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }


        /// <summary>
        /// Creates the whole hierarchy when no epic with the configured title exists in the
        /// project. When the epic exists but the feature query returns nothing, it creates both
        /// features and both user stories under the first epic found. When that query returns any
        /// item, nothing is created, so a missing story under an existing feature is not repaired
        /// here.
        /// </summary>
        public async Task CreateEpicIfNotExist()
        {
            var wiql = new Wiql()
            {
                Query =
                    "Select [Id] " +
                    "From WorkItems " +
                    $"Where [Work Item Type] = '{DevOpsItemType.Epic.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                    $"And [Title] = '{_option.Value.EpicTitle}'" +
                    "Order By [State] Asc"

            };
            // One client serves every query and creation below and is disposed when the method
            // returns, whether it returns normally or by an exception.
            using var client = new WorkItemTrackingHttpClient(_uri, _credential);

            //get workitems Epic
            var workitems = await client.QueryByWiqlAsync(wiql);

            // Create if it's not exist
            if (workitems.WorkItems.Count() == 0)
            {
                // The order matters: each created item's Url from the server response becomes the
                // parent link of the next level, so the epic must exist before the features, and
                // each feature before its user story.
                var epic = await GenerateWorkItem(client, _option.Value.EpicTitle, DevOpsItemType.Epic);
                var featureWeb = await GenerateWorkItem(client, _option.Value.FeatureWebTitle, DevOpsItemType.Feature, epic.Url);
                var featureApp = await GenerateWorkItem(client, _option.Value.FeatureAppTitle, DevOpsItemType.Feature, epic.Url);
                await GenerateWorkItem(client, _option.Value.UserStoryWebTitle, DevOpsItemType.UserStory, featureWeb.Url);
                await GenerateWorkItem(client, _option.Value.UserStoryAppTitle, DevOpsItemType.UserStory, featureApp.Url);
            }
            else
            {

                // Get Epic first
                var epics = await GetWorkItemsViaQuery(client, workitems, WorkItemExpand.Relations | WorkItemExpand.Fields);
                // GetWorkItemsViaQuery returns an empty list only when the query result has no
                // ids. This branch runs only after the query found at least one id, so an empty
                // list here means the fetch itself came back empty, and the method stops with an
                // exception.
                if (epics.Count() == 0)
                {
                    throw new Exception("Epic not found");
                }
                // Looks for features in the project whose System.Parent is the id of the first
                // epic fetched and whose title is one of the two configured feature titles.
                // Whether anything comes back decides if the features and stories are created
                // below.
                wiql = new Wiql()
                {
                    Query =
                        "Select [Id] " +
                        "From WorkItems " +
                        $"Where [Work Item Type] = '{DevOpsItemType.Feature.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                        $"And [System.Parent] = '{epics.FirstOrDefault().Id.ToString()}'" +
                        $"And [Title] = '{_option.Value.FeatureWebTitle}'" +
                        $"OR [Title] = '{_option.Value.FeatureAppTitle}'" +
                        "Order By [State] Asc"

                };
                //get workitems Feature
                workitems = await client.QueryByWiqlAsync(wiql);
                // Create if it's not exist
                if (workitems.WorkItems.Count() == 0)
                {
                    // Both features go under the epic, as in the first branch.
                    var featureWeb = await GenerateWorkItem(client, _option.Value.FeatureWebTitle, DevOpsItemType.Feature, epics.FirstOrDefault().Url);
                    var featureApp = await GenerateWorkItem(client, _option.Value.FeatureAppTitle, DevOpsItemType.Feature, epics.FirstOrDefault().Url);
                    // The user stories are linked to the feature Urls just returned by the server,
                    // so they must wait for both feature creations to finish.
                    await GenerateWorkItem(client, _option.Value.UserStoryWebTitle, DevOpsItemType.UserStory, featureWeb.Url);
                    await GenerateWorkItem(client, _option.Value.UserStoryAppTitle, DevOpsItemType.UserStory, featureApp.Url);
                }
            }
        }

        /// <summary>
        /// Get Epic
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public async Task<WorkItem> GetEpic(WorkItemTrackingHttpClient client)
        {
            // The WIQL matches epics in the configured project by exact title.
            var wiql = new Wiql()
            {
                Query =
                    "Select [Id] " +
                    "From WorkItems " +
                    $"Where [Work Item Type] = '{DevOpsItemType.Epic.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                    $"And [Title] = '{_option.Value.EpicTitle}'" +
                    "Order By [State] Asc"

            };

            var result = await client.QueryByWiqlAsync(wiql);
            var ids = result.WorkItems.Select(item => item.Id).ToList();
            if (ids.Count() == 0) { return null; }
            // Only the first matching id is fetched, so when several epics share the title, the
            // query's ordering picks one. Passing result.AsOf reads the item as it was when the
            // query ran, which keeps the fetch consistent with the query's snapshot. Relations are
            // expanded so callers can follow links.
            return await client.GetWorkItemAsync(ids.FirstOrDefault(), expand: WorkItemExpand.Relations, asOf: result.AsOf);
        }


        /// <summary>
        /// Get Feature
        /// </summary>
        /// <param name="client"></param>
        /// <param name="source">WEB or APP</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<WorkItem> GetFeature(WorkItemTrackingHttpClient client, string source = null)
        {
            // The epic's id becomes the Parent filter below. A missing epic stops the lookup with
            // an exception rather than a null, unlike a missing feature, which returns null.
            var epic = await GetEpic(client);
            if (epic == null)
            {
                throw new Exception("Epic not found, please refresh the page");
            }
            // Stays an empty Wiql with no query text unless source is exactly "WEB" or "APP". The
            // comparisons are ordinal and case-sensitive, so "web" also leaves it empty.
            var wiql = new Wiql();

            if (source == "WEB")
            {
                wiql =
                    new Wiql()
                    {
                        Query =
                        "Select [Id] " +
                        "From WorkItems " +
                        $"Where [Work Item Type] = '{DevOpsItemType.Feature.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                        $"And [Title] = '{_option.Value.FeatureWebTitle}'" +
                        $"And [Parent] = '{epic.Id}'" +
                        "Order By [State] Asc"

                    };
            }else if (source == "APP")
            {
                wiql =
                    new Wiql()
                    {
                        Query =
                        "Select [Id] " +
                        "From WorkItems " +
                        $"Where [Work Item Type] = '{DevOpsItemType.Feature.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                        $"And [Title] = '{_option.Value.FeatureAppTitle}'" +
                        $"And [Parent] = '{epic.Id}'" +
                        "Order By [State] Asc"

                    };
            }

            var result = await client.QueryByWiqlAsync(wiql);
            var ids = result.WorkItems.Select(item => item.Id).ToList();
            // Returns null when no feature matches the title and epic, and otherwise fetches only
            // the first id, with relations, as of the query's time.
            if (ids.Count() == 0) { return null; }
            var feature = await client.GetWorkItemAsync(ids.FirstOrDefault(), expand: WorkItemExpand.Relations, asOf: result.AsOf);

            return feature;
        }


        /// <summary>
        /// GetUserStory
        /// </summary>
        /// <param name="client"></param>
        /// <param name="feature"></param>
        /// <param name="source">WEB or APP</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<WorkItem> GetUserStory(WorkItemTrackingHttpClient client, WorkItem feature, string source = null)
        {
            // The epic is looked up only to confirm it exists; the story query below filters by
            // the given feature's id, not by the epic.
            var epic = await GetEpic(client);
            if (epic == null)
            {
                throw new Exception("Epic not found, please refresh the page");
            }
            // As in GetFeature, the query text stays empty unless source is exactly "WEB" or
            // "APP".
            var wiql = new Wiql();

            if (source == "WEB")
            {

                // feature must not be null here, since its Id is read while the query text is
                // built.
                wiql =
                    new Wiql()
                    {
                        Query =
                        "Select [Id] " +
                        "From WorkItems " +
                        $"Where [Work Item Type] = '{DevOpsItemType.UserStory.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                        $"And [Title] = '{_option.Value.UserStoryWebTitle}'" +
                        $"And [Parent] = '{feature.Id}'" +
                        "Order By [State] Asc"
                    };
            }else if (source == "APP")
            {

                wiql =
                    new Wiql()
                    {
                        Query =
                        "Select [Id] " +
                        "From WorkItems " +
                        $"Where [Work Item Type] = '{DevOpsItemType.UserStory.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                        $"And [Title] = '{_option.Value.UserStoryAppTitle}'" +
                        $"And [Parent] = '{feature.Id}'" +
                        "Order By [State] Asc"
                    };
            }

            var result = await client.QueryByWiqlAsync(wiql);
            var ids = result.WorkItems.Select(item => item.Id).ToList();
            // Null when no story with the configured title sits under the feature; otherwise the
            // first id's item, with relations.
            if (ids.Count() == 0) { return null; }
            var userstory = await client.GetWorkItemAsync(ids.FirstOrDefault(), expand: WorkItemExpand.Relations, asOf: result.AsOf);

            return userstory;
        }

        /// <summary>
        /// Get All Work Items of a type By User Story Id
        /// </summary>
        /// <param name="client"></param>
        /// <param name="type"></param>
        /// <param name="userstoryId"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<List<WorkItem>> GetWorkItemsByUserStory(WorkItemTrackingHttpClient client, DevOpsItemType type, int userstoryId)
        {
            // Each call queries the epic again before the real query. ListItems calls this once
            // per user story, so listing n stories costs at least 2n extra epic requests.
            var epic = await GetEpic(client);
            if (epic == null)
            {
                throw new Exception("Epic not found, please refresh the page");
            }

            // Matches items of the given type whose parent is userstoryId. There is no Order By,
            // so the order of the ids is whatever the server returns.
            var wiql = new Wiql()
            {
                Query =
                    "Select [Id] " +
                    "From WorkItems " +
                    $"Where [Work Item Type] = '{type.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                    $"And [Parent] = '{userstoryId.ToString()}'"
            };

            var result = await client.QueryByWiqlAsync(wiql);
            var ids = result.WorkItems.Select(item => item.Id).ToList();

            // Returns null rather than an empty list when the story has no children of this type;
            // ListItems checks for null before iterating.
            if (ids.Count() == 0) { return null; }
            // All children are fetched in one batch request, with relations, at the query's AsOf
            // time.
            var items = await client.GetWorkItemsAsync(ids, expand: WorkItemExpand.Relations, asOf: result.AsOf);

            return items;
        }

        /// <summary>
        /// GetWorkItems
        /// </summary>
        /// <param name="client"></param>
        /// <param name="result"></param>
        /// <param name="expand"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        private async Task<List<WorkItem>> GetWorkItemsViaQuery(WorkItemTrackingHttpClient client, WorkItemQueryResult result, WorkItemExpand expand, List<string> fields = null)
        {
            // The default field list replaces the caller's list only when expand is exactly Fields
            // and a list was given. CreateEpicIfNotExist passes Relations | Fields, which is not
            // equal to Fields, so fields stays null there and the call is not limited to listed
            // fields.
            if (expand == WorkItemExpand.Fields && fields != null)
            {
                fields = new List<string>()
                {
                    "System.Id",
                    "System.Title",
                    "System.State",
                };
            }

            var ids = result.WorkItems.Select(item => item.Id).ToArray();
            // Makes no server call when the query matched nothing and returns an empty list
            // instead.
            if (ids.Length == 0) { return new List<WorkItem>(); }
            // Reads the items at the query's AsOf time so the fetched state matches what the query
            // saw.
            return await client.GetWorkItemsAsync(ids, fields, result.AsOf, expand);
        }

        /// <summary>
        /// Does the same work as GetWorkItemsViaQuery, but for an id list the caller already has,
        /// such as a page cut from a Session. It passes no AsOf, so items are read in their current
        /// state.
        /// </summary>
        private async Task<List<WorkItem>> GetWorkItemsViaIds(WorkItemTrackingHttpClient client, List<int> ids, WorkItemExpand expand, List<string> fields = null)
        {
            if (expand == WorkItemExpand.Fields && fields != null)
            {
                fields = new List<string>()
                {
                    "System.Id",
                    "System.Title",
                    "System.State",
                };
            }

            // An empty page, for example a PageIndex past the end of the list, returns an empty
            // list without a server call.
            if (ids.Count() == 0) { return new List<WorkItem>(); }
            return await client.GetWorkItemsAsync(ids, fields, null, expand);
        }

        /// <summary>
        /// GenerateWorkItem
        /// </summary>
        /// <param name="client"></param>
        /// <param name="title"></param>
        /// <param name="type"></param>
        /// <param name="parentUrl"></param>
        /// <returns></returns>
        private async Task<WorkItem> GenerateWorkItem(WorkItemTrackingHttpClient client, string title, DevOpsItemType type, string parentUrl = null)
        {
            // Used for the hierarchy items: priority is fixed at 2 and the description is empty,
            // and the request has no attachments.
            return await GenerateWorkItem(client, new DevOpsActionRequest()
            {
                Title = title,
                Type = type,
                Priority = 2,
                Description = ""
            }, parentUrl);
        }

        /// <summary>
        /// GenerateWorkItem
        /// </summary>
        /// <param name="client"></param>
        /// <param name="request"></param>
        /// <param name="parentUrl"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private async Task<WorkItem> GenerateWorkItem(WorkItemTrackingHttpClient client, DevOpsActionRequest request, string parentUrl = null)
        {
            // Builds a JSON Patch document of add operations: title, assignee from the options,
            // description, priority and optional parent and attachment relations. The item is then
            // created in the configured project with the type name from GetEnumValue, and that
            // name must match a work item type the project knows.
            var patchDocument = new JsonPatchDocument();

            patchDocument.Add(
               new JsonPatchOperation()
               {
                   Operation = Operation.Add,
                   Path = "/fields/System.Title",
                   Value = request.Title
               }
           );

            patchDocument.Add(
                 new JsonPatchOperation()
                 {
                     Operation = Operation.Add,
                     Path = "/fields/System.AssignedTo",
                     Value = _option.Value.AssignedTo
                 }
             );
            // Bugs take the description in the ReproSteps field and every other type in
            // System.Description, so the text shows in the field each type displays.
            if (request.Type == DevOpsItemType.Bug)
            {
                patchDocument.Add(
                    new JsonPatchOperation()
                    {
                        Operation = Operation.Add,
                        Path = "/fields/Microsoft.VSTS.TCM.ReproSteps",
                        Value = request.Description
                    }
                );
            }
            else
            {
                patchDocument.Add(
                    new JsonPatchOperation()
                    {
                        Operation = Operation.Add,
                        Path = "/fields/System.Description",
                        Value = request.Description
                    }
                );
            }
            //for Priority
            patchDocument.Add(
                new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/Microsoft.VSTS.Common.Priority",
                    Value = request.Priority.ToString()
                }
            );

            // The "/relations/-" path appends to the end of the relations array. The
            // Hierarchy-Reverse link type makes the item at parentUrl the parent of the new item,
            // which is how the features hang under the epic and bugs under user stories.
            if (parentUrl != null)
            {
                //Set Parent
                patchDocument.Add(new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/relations/-",
                    Value = new
                    {
                        rel = "System.LinkTypes.Hierarchy-Reverse",
                        url = parentUrl,
                        attributes = new
                        {
                            comment = "Adding relationship to item"
                        }
                    }
                });
            }


            // An attachment with a Url is linked as it is. Without one, it is first uploaded with
            // the same client and linked by the returned reference Url, and an upload that yields
            // a null reference or empty Url is skipped silently. UploadAttachment throws when
            // Content or Name is null, which stops the creation before the item exists.
            if (request.Attachments != null && request.Attachments.Count > 0)
            {
                foreach (var attachment in request.Attachments)
                {
                    if (!string.IsNullOrEmpty(attachment.Url))
                    {
                        // Use the existing URL for the attachment
                        patchDocument.Add(
                        new JsonPatchOperation()
                        {
                            Operation = Operation.Add,
                            Path = "/relations/-",
                            Value = new
                            {
                                rel = "AttachedFile",
                                url = attachment.Url,
                                attributes = new
                                {
                                    comment = attachment.Comment ?? ""
                                }
                            }
                        });
                    }
                    else
                    {
                        // Handle uploading the file and get the attachment reference
                        var attachmentReference = await UploadAttachment(attachment, client);

                        if (attachmentReference != null && !string.IsNullOrEmpty(attachmentReference.Url))
                        {
                            patchDocument.Add(
                                new JsonPatchOperation()
                                {
                                    Operation = Operation.Add,
                                    Path = "/relations/-",
                                    Value = new
                                    {
                                        rel = "AttachedFile",
                                        url = attachmentReference.Url,
                                        attributes = new
                                        {
                                            comment = attachment.Comment ?? ""
                                        }
                                    }
                                });
                        }
                    }
                }
            }

            // The type name is concatenated into the message template, while Service and ItemId
            // stay structured logging properties.
            try
            {
                var result = await client.CreateWorkItemAsync(
                   patchDocument,
                   _option.Value.ProjectName,
                   request.Type.GetEnumValue()
               );
                // Log successful creation
                _logger.LogInformation("{Service}: " + request.Type.GetEnumValue() + " Successfully Created: Id #{ItemId}", "DevOpsService", result.Id);
                return result;
            }
            catch (Exception ex)
            {
                // Log error if creation fails
                _logger.LogError(ex, "{Service}: Failed to create " + request.Type.GetEnumValue() + ": {message}", "DevOpsService", ex.Message);
                // The exception is thrown again after it is logged, so CreateItem still receives
                // it and reports its message.
                throw ex;
            }
        }

        /// <summary>
        /// Builds the same patch as GenerateWorkItem except for the parent link. It rebuilds a web
        /// edit URL from parentUrl and links it with the Hierarchy-Forward type, the opposite
        /// direction of the Hierarchy-Reverse link that GenerateWorkItem uses.
        /// </summary>
        private async Task<WorkItem> GenerateWorkItemWithParent(WorkItemTrackingHttpClient client, DevOpsActionRequest request, string parentUrl = null)
        {
            var patchDocument = new JsonPatchDocument();

            patchDocument.Add(
               new JsonPatchOperation()
               {
                   Operation = Operation.Add,
                   Path = "/fields/System.Title",
                   Value = request.Title
               }
           );

            patchDocument.Add(
                 new JsonPatchOperation()
                 {
                     Operation = Operation.Add,
                     Path = "/fields/System.AssignedTo",
                     Value = _option.Value.AssignedTo
                 }
             );
            if (request.Type == DevOpsItemType.Bug)
            {
                patchDocument.Add(
                    new JsonPatchOperation()
                    {
                        Operation = Operation.Add,
                        Path = "/fields/Microsoft.VSTS.TCM.ReproSteps",
                        Value = request.Description
                    }
                );
            }
            else
            {
                patchDocument.Add(
                    new JsonPatchOperation()
                    {
                        Operation = Operation.Add,
                        Path = "/fields/System.Description",
                        Value = request.Description
                    }
                );
            }
            //for Priority
            patchDocument.Add(
                new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/Microsoft.VSTS.Common.Priority",
                    Value = request.Priority.ToString()
                }
            );

            if (parentUrl != null)
            {
                // Extract the parent work item ID from the parentUrl
                int parentId = ExtractWorkItemIdFromUrl(parentUrl);

                // Construct the parent link URL for web UI
                var parts = parentUrl.Split('/');
                var projectUrl = new Guid(parts[4]);
                var url = $"{_option.Value.BaseUrl}/{projectUrl}/_workitems/edit/{parentId}";
                // Add relation
                patchDocument.Add(new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/relations/-",
                    Value = new
                    {
                        rel = "System.LinkTypes.Hierarchy-Forward",
                        url = url,
                        attributes = new
                        {
                            comment = "Adding parent-child relationship"
                        }
                    }
                });
            }


            // Attachments are handled the same way as in GenerateWorkItem: existing Urls are
            // linked directly, other files are uploaded first, and failed uploads are skipped.
            if (request.Attachments != null && request.Attachments.Count > 0)
            {
                foreach (var attachment in request.Attachments)
                {
                    if (!string.IsNullOrEmpty(attachment.Url))
                    {
                        // Use the existing URL for the attachment
                        patchDocument.Add(
                        new JsonPatchOperation()
                        {
                            Operation = Operation.Add,
                            Path = "/relations/-",
                            Value = new
                            {
                                rel = "AttachedFile",
                                url = attachment.Url,
                                attributes = new
                                {
                                    comment = attachment.Comment ?? ""
                                }
                            }
                        });
                    }
                    else
                    {
                        // Handle uploading the file and get the attachment reference
                        var attachmentReference = await UploadAttachment(attachment, client);

                        if (attachmentReference != null && !string.IsNullOrEmpty(attachmentReference.Url))
                        {
                            patchDocument.Add(
                                new JsonPatchOperation()
                                {
                                    Operation = Operation.Add,
                                    Path = "/relations/-",
                                    Value = new
                                    {
                                        rel = "AttachedFile",
                                        url = attachmentReference.Url,
                                        attributes = new
                                        {
                                            comment = attachment.Comment ?? ""
                                        }
                                    }
                                });
                        }
                    }
                }
            }

            try
            {
                var result = await client.CreateWorkItemAsync(
                   patchDocument,
                   _option.Value.ProjectName,
                   request.Type.GetEnumValue()
               );
                // Log successful creation
                _logger.LogInformation("{Service}: " + request.Type.GetEnumValue() + " Successfully Created: Id #{ItemId}", "DevOpsService", result.Id);
                return result;
            }
            catch (Exception ex)
            {
                // Log error if creation fails
                _logger.LogError(ex, "{Service}: Failed to create " + request.Type.GetEnumValue() + ": {message}", "DevOpsService", ex.Message);
                // The exception is thrown again after it is logged, so the caller sees the
                // failure.
                throw ex;
            }
        }

        /// <summary>
        /// Changes only the title and description of an existing item; assignee, priority and
        /// relations are left as they are.
        /// </summary>
        private async Task<WorkItem> UpdateWorkItem(WorkItemTrackingHttpClient client, DevOpsActionRequest request)
        {
            // Fetching first gives the item's stored type. An id that does not exist normally
            // makes this call throw before the null check below is reached.
            var exist = await client.GetWorkItemAsync(_option.Value.ProjectName, request.Id);

            if (exist == null)
            {
                throw new Exception("WorkItem Not Found!");
            }

            var patchDocument = new JsonPatchDocument();

            patchDocument.Add(
               new JsonPatchOperation()
               {
                   Operation = Operation.Add,
                   Path = "/fields/System.Title",
                   Value = request.Title
               }
           );

            // The field to write is chosen from the item's stored System.WorkItemType, not from
            // request.Type, so a bug keeps its text in ReproSteps even when the request carries
            // another type. request.Type is used only in the log messages.
            if (((string)exist.Fields["System.WorkItemType"]) == "Bug")
            {
                patchDocument.Add(
                   new JsonPatchOperation()
                   {
                       Operation = Operation.Add,
                       Path = "/fields/Microsoft.VSTS.TCM.ReproSteps",
                       Value = request.Description
                   }
               );
            }
            else
            {
                patchDocument.Add(
                    new JsonPatchOperation()
                    {
                        Operation = Operation.Add,
                        Path = "/fields/System.Description",
                        Value = request.Description
                    }
                );
            }

            try
            {
                var result = await client.UpdateWorkItemAsync(
                    patchDocument,
                    _option.Value.ProjectName,
                    request.Id
                );
                // Log successful update
                _logger.LogInformation("{Service}: " + request.Type.GetEnumValue() + " Successfully Updated: Id #{ItemId}", "DevOpsService", result.Id);
                return result;
            }
            catch (Exception ex)
            {
                // Log error if update fails
                _logger.LogError(ex, "{Service}: Failed to update " + request.Type.GetEnumValue() + ": {message}", "DevOpsService", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Works in two modes. With a Session it only pages through the id list encoded in it.
        /// Without one it queries user stories by title, date, assignee, source and title text,
        /// collects the bug children of every matching story, and returns the first page together
        /// with a new Session for later pages.
        /// </summary>
        public async Task<WorkItemResponse> ListItems(WorkItemFilterRequest request)
        {
            if (request == null)
            {
                throw new Exception("Invalid Request");
            }

            var resp = new WorkItemResponse()
            {
                Session = request.Session,
                WorkItems = new List<WorkItem>(),
            };

            using var client = new WorkItemTrackingHttpClient(_uri, _credential);

            // In paging mode no query runs, so the filter fields of the request are ignored and
            // the page comes from the ids fixed when the Session was issued.
            if (!string.IsNullOrEmpty(request.Session))
            {
                var idlist = ExtractWorkRecords(request.Session, request.PageIndex, request.PageSize);
                // An empty decoded list ends the call with the response holding no items and the
                // same Session.
                if (idlist == null) { return resp; }
                resp.WorkItems = await GetWorkItemsViaIds(client, idlist, WorkItemExpand.Relations);
                return resp;
            }

            // Both features are looked up even when the filter uses only one, because the
            // unfiltered branch needs both ids. GetFeature returns null when a feature is missing,
            // and its parent id is then sent as 0, which no item has, so it matches nothing.
            var appfeature = await GetFeature(client, "APP");
            var feature = await GetFeature(client, "WEB");
            // Matches user stories in the project whose title contains either configured story
            // title; the clauses added below narrow that set.
            string queryStr = "Select [Id] " +
                    "From WorkItems " +
                    $"Where [Work Item Type] = '{DevOpsItemType.UserStory.GetEnumValue()}' And [System.TeamProject] = '{_option.Value.ProjectName}' " +
                    $"And([System.Title] contains '{_option.Value.UserStoryAppTitle}' Or" +
                    $"[System.Title] contains '{_option.Value.UserStoryWebTitle}') ";

             // The date format depends on the Env configuration value: exactly "LDV" gives
             // dd/MM/yyyy, any other value gives MM/dd/yyyy, so day and month swap places between
             // the two. The formatted text is sent inside the quotes as it is.
             if (_config.GetValue<string>("Env") == "LDV") 
            {
                queryStr += $"And [System.ChangedDate] >= '{request.FromDate.ToString("dd/MM/yyyy")}' AND [System.ChangedDate] <= '{request.ToDate.ToString("dd/MM/yyyy")}' ";
            }else
            {
                queryStr += $"And [System.ChangedDate] >= '{request.FromDate.ToString("MM/dd/yyyy")}' AND [System.ChangedDate] <= '{request.ToDate.ToString("MM/dd/yyyy")}' ";
            }

            // Assignee and Title go through EscapeWiql because they come from the request and are
            // placed inside single-quoted WIQL literals.
            if (request.Assignee != null)
            {
                queryStr += $"And [System.AssignedTo] = '{EscapeWiql(request.Assignee)}' ";
            }


            if (request.SourceIssue != null)
            {
                // "WEB" and "APP" each limit the parent to one feature. Any other non-null value
                // adds no parent clause at all, and a null value allows stories under either
                // feature.
                if (request.SourceIssue == "WEB")
                {
                    queryStr += $"And [System.Parent] ='{feature?.Id ?? 0}' ";
                }
                else if(request.SourceIssue == "APP")
                {
                    queryStr += $"And [System.Parent] ='{appfeature?.Id ?? 0}' ";
                }
            }
            else
            {
                queryStr += $"And ([System.Parent] ='{feature?.Id ?? 0}' Or [System.Parent] ='{appfeature?.Id ?? 0}') ";
            }
            if (request.Title != null)
            {
                queryStr += $"And [System.Title] contains '{EscapeWiql(request.Title)}' ";
            }

            // Newest changes come first, and the bug ids below follow this story order.
            queryStr += $"Order By [System.ChangedDate] Desc";
            var wiql = new Wiql()
            {
                Query = queryStr
            };

            var result = await client.QueryByWiqlAsync(wiql);
            List<int> ids = result.WorkItems.Select(item => item.Id).ToList();
            // get user stories
            if (ids.Count() == 0) { return resp; }
            var list = new List<int>();
            // Bug ids are gathered story by story in the query's order. Each
            // GetWorkItemsByUserStory call makes its own epic lookup, child query and batch fetch,
            // so the cost grows with the number of matching stories.
            foreach (var id in ids)
            {
                var workitems = await GetWorkItemsByUserStory(client, DevOpsItemType.Bug, id);
                
                if (workitems !=null)
                {
                    foreach (var item in workitems)
                    {
                        list.Add(item.Id.Value);
                    }
                }
                
            }

            // The Session encodes every collected bug id, not just this page, and
            // CompressWorkRecords returns null when there are none. The first page is cut the same
            // way ExtractWorkRecords cuts later ones: PageIndex 2 with PageSize 20 skips 40 ids
            // and takes the next 20.
            resp.Session = CompressWorkRecords(list);
            resp.WorkItems = await GetWorkItemsViaIds(client,list.Skip(request.PageIndex* request.PageSize).Take(request.PageSize).ToList(), WorkItemExpand.Relations);

            return resp;
        }

        private static string EscapeWiql(string value)
        {
            // Doubles each single quote so the value stays one WIQL string literal, so "it's"
            // becomes "it''s".
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Extract necessary ids using hashing
        /// </summary>
        /// <param name="hashString"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        private List<int> ExtractWorkRecords(string hashString, int pageIndex = 0, int pageSize = 20)
        {
            // The Session is passed through HashHelper.DecryptString and the resulting text is
            // read as a JSON array of ints. A Session that does not decrypt or parse makes this
            // throw, and ListItems does not catch it.
            var idlist = JsonConvert.DeserializeObject<List<int>>(
                  HashHelper.HashHelper.DecryptString(hashString)
                  );

            if (idlist.Count() == 0) { return null; }
            // Pages the decoded ids: pageIndex 1 with pageSize 20 returns ids 21 to 40 of the
            // list, and a page past the end returns an empty list.
            return idlist.Skip(pageIndex * pageSize).Take(pageSize).ToList();

        }

        private string CompressWorkRecords(List<int> items)
        {
            // Returns null for an empty list, so ListItems hands back no Session when no bugs were
            // found.
            if (items.Count() == 0) { return null; }
            // The id list is serialized as JSON, such as [12,15], and then passed through
            // HashHelper.EncryptString; ExtractWorkRecords reverses both steps.
            return HashHelper.HashHelper.EncryptString(JsonConvert.SerializeObject(items));
        }

        /// <summary>
        /// Never throws for failures inside the try: any exception from the lookups or the creation
        /// becomes Success false with the exception message, and Item stays unset.
        /// </summary>
        public async Task<DevOpsActionResponse> CreateItem(DevOpsActionRequest request)
        {
            var resp = new DevOpsActionResponse()
            {
                Success = true
            };
            try
            {
                using var client = new WorkItemTrackingHttpClient(_uri, _credential);

                // SourceIssue picks the web or app feature. The lookup also confirms the hierarchy
                // exists before anything is created.
                var feature = await GetFeature(client, request.SourceIssue);
                if (feature == null)
                {
                    throw new Exception("Epic not found, please refresh the page");
                }

                var userstory = await GetUserStory(client, feature, request.SourceIssue);

                // The new bug is filed under the user story, where ListItems looks for bugs.
                resp.Item = await GenerateWorkItem(client, request, userstory.Url);

            }
            catch (Exception ex)
            {
                // Callers must check Success, because the response is returned normally even when
                // the work item was not created.
                resp.Success = false;
                resp.Message = ex.Message;
            }

            return resp;
        }

        public async Task<WorkItem> ViewItem(int id, WorkItemExpand expand, List<string> fields = null)
        {
            using var client = new WorkItemTrackingHttpClient(_uri, _credential);

            // The fields and expand values are passed through unchanged, and id alone identifies
            // the item, with no project given.
            return await client.GetWorkItemAsync(id, fields, expand: expand);
        }

        public async Task<DevOpsActionResponse> UpdateItem(DevOpsActionRequest request)
        {
            var resp = new DevOpsActionResponse()
            {
                Success = true
            };
            try
            {
                using var client = new WorkItemTrackingHttpClient(_uri, _credential);

                // The feature for SourceIssue is looked up only as a guard; UpdateWorkItem works
                // from request.Id alone and does not check that the item belongs to that feature.
                var feature = await GetFeature(client, request.SourceIssue);
                if (feature == null)
                {
                    throw new Exception("Epic not found, please refresh the page");
                }

                // Failures from the update, such as an unknown id, are caught below and returned
                // as the message.
                resp.Item = await UpdateWorkItem(client, request);

            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
            }

            return resp;
        }

        public async Task<CommentList> GetCommentList(Guid projectGuid, int workitemId)
        {
            using var client = new WorkItemTrackingHttpClient(_uri, _credential);

            // Comments are read from the given project Guid, not from the configured project name.
            var result = await client.GetCommentsAsync(projectGuid, workitemId);

            return result;
        }

        public async Task<byte[]> DownloadAttachment(DevOpsAttachmentRequest attachment)
        {
            using var client = new WorkItemTrackingHttpClient(_uri, _credential);

            // Both the content stream and the client are disposed when the method returns.
            using var filestream = await client.GetAttachmentContentAsync(attachment.ProjectGuid, attachment.AttachmentGuid, attachment.FileName);
            MemoryStream ms = new MemoryStream();

            // The whole attachment is copied into memory before it is returned, so its size bounds
            // the memory used.
            await filestream.CopyToAsync(ms);

            return ms.ToArray();
        }

        /// <summary>
        /// A caller that already holds a client can pass it, as GenerateWorkItem does, so the
        /// upload shares that connection.
        /// </summary>
        public async Task<AttachmentReference> UploadAttachment(DevOpsAttachment request, WorkItemTrackingHttpClient client = null)
        {
            // Both checks run before any client is created, so invalid input leaves nothing to
            // dispose.
            if (request.Content == null) { throw new Exception("Binary content is required"); }
            if (request.Name == null) { throw new Exception("File Name is required"); }
            // The upload uses the caller's client when one is given, and otherwise a new client
            // that this method owns.
            WorkItemTrackingHttpClient currentClient = client ?? new WorkItemTrackingHttpClient(_uri, _credential);

            try
            {
                var attachment = await currentClient.CreateAttachmentAsync(request.Content, request.Name);
                return attachment;
            }
            catch
            {
                // The exception is thrown again unchanged; the block exists so that the finally
                // step runs on failure as well.
                throw;
            }
            finally
            {
                // Dispose of the client only if it was created within this method
                if (client == null)
                {
                    currentClient.Dispose();
                }
            }
        }

        // Helper method to extract work item ID from URL
        int ExtractWorkItemIdFromUrl(string url)
        {
            // Returns the text between "/revisions/" and the last slash as an int. For
            // "a/b/revisions/7/c" it yields 7, while "a/revisions/7" has its last slash inside
            // "/revisions/", so the substring length comes out negative and Substring throws.
            int lastSlashIndex = url.LastIndexOf('/');
            if (lastSlashIndex != -1 && url.Contains("/revisions/"))
            {
                int start = url.IndexOf("/revisions/");
                if (int.TryParse(url.Substring(start + "/revisions/".Length, lastSlashIndex - start - "/revisions/".Length), out int id))
                {
                    return id;
                }
            }
            // Reached when the URL has no "/revisions/" part or the text found there is not an
            // int.
            throw new ArgumentException("Invalid parentUrl format");
        }

    }
}
