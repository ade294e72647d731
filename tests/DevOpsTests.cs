/*
 * Drives DevOpsService through the whole work-item lifecycle and reads the results back with a
 * separately built WorkItemTrackingHttpClient. Most tests first call CreateEpicIfNotExist to build
 * a tree of one Epic, two Features and two User Stories. They then file bugs through FileBug,
 * which calls CreateItem, and inspect the outcome with TreeByTitle, AssertTree and AssertUnder.
 * The constructor changes the shared option object before the service is created, so the service
 * and Client use the same per-test base URL.
 */
using EvreTix.Core.Common.DevOps;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Xunit;

namespace EvreTix.Core.Common.Tests;

// Job 25: DevOpsService over the DevOps client replacement (stubs/Sdk/DevOps), whose service keeps work items
// in memory per base URL; each test has its own organization (base URL).
public class DevOpsTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so the base URL change in the constructor
    /// applies to one test only.
    /// </summary>
    private readonly DevOpsOption _option = TestSettings.Configuration.GetOptions<DevOpsOption>("DevOps");
    private readonly DevOpsService _service;

    public DevOpsTests()
    {
        // The suffix is a hyphen followed by 32 hex digits, which keeps one test's work items out
        // of the others' view.
        _option.BaseUrl += "-" + Guid.NewGuid().ToString("N");
        // "Tests" must match the project named in the WIQL query and in the direct
        // CreateWorkItemAsync call.
        _option.ProjectName = "Tests";
        _service = new DevOpsService(TestSettings.Configuration, Microsoft.Extensions.Options.Options.Create(_option), NullLogger<DevOpsService>.Instance);
    }

    /// <summary>
    /// Uses the same base URL and credentials as the service, so it sees the items that the service
    /// created.
    /// </summary>
    private WorkItemTrackingHttpClient Client() => new(new Uri(_option.BaseUrl), new VssBasicCredential(_option.Username, _option.PAT));

    /// <summary>
    /// Runs a WIQL query for every item in the project and fetches those items with relations
    /// expanded, then keys them by title. ToDictionary throws on a repeated title, so a duplicated
    /// tree fails here.
    /// </summary>
    private async Task<Dictionary<string, WorkItem>> TreeByTitle()
    {
        using var client = Client();
        var result = await client.QueryByWiqlAsync(new Wiql { Query = "Select [Id] From WorkItems Where [System.TeamProject] = 'Tests'" });
        var items = await client.GetWorkItemsAsync(result.WorkItems.Select(w => w.Id), expand: WorkItemExpand.Relations);
        return items.ToDictionary(i => (string)i.Fields["System.Title"]);
    }

    /// <summary>
    /// A child counts as placed under its parent only if all three agree: the type, the
    /// System.Parent field and the href of the "parent" link.
    /// </summary>
    private static void AssertUnder(WorkItem child, WorkItem parent, string type)
    {
        Assert.Equal(type, child.Fields["System.WorkItemType"]);
        Assert.Equal(parent.Id, child.Fields["System.Parent"]);
        Assert.Equal(parent.Url, child.Links.Links["parent"].Href);
    }

    private static void AssertTree(Dictionary<string, WorkItem> tree)
    {
        // Five items make up the tree: one Epic, two Features and two User Stories. A sixth item,
        // such as a second Epic, breaks this count.
        Assert.Equal(5, tree.Count);
        Assert.Equal("Epic", tree["EvreTix Issues"].Fields["System.WorkItemType"]);
        AssertUnder(tree["Web Issues"], tree["EvreTix Issues"], "Feature");
        AssertUnder(tree["App Issues"], tree["EvreTix Issues"], "Feature");
        AssertUnder(tree["Web Reported"], tree["Web Issues"], "User Story");
        AssertUnder(tree["App Reported"], tree["App Issues"], "User Story");
    }

    private async Task<WorkItem> FileBug(string source, string title, List<DevOpsAttachment> attachments = null)
    {
        var response = await _service.CreateItem(new DevOpsActionRequest
        {
            Title = title, Description = title + " steps", Type = DevOpsItemType.Bug, SourceIssue = source, Attachments = attachments
        });
        Assert.True(response.Success, response.Message);
        return response.Item;
    }

    private static Guid ProjectGuid(WorkItem item) => new(item.Url.Split('/')[4]);

    [Fact]
    public async Task CreateEpicIfNotExist_BuildsTheTreeOnce()
    {
        await _service.CreateEpicIfNotExist();
        // The second call must find the existing tree and add nothing, which the count of five and
        // the unique titles confirm.
        await _service.CreateEpicIfNotExist();

        AssertTree(await TreeByTitle());
    }

    [Fact]
    public async Task CreateEpicIfNotExist_RebuildsMissingFeaturesUnderTheEpic()
    {
        using (var client = Client())
        {
            // Only the Epic is created here, so the service has to find it and add the missing
            // Features and Stories beneath it.
            await client.CreateWorkItemAsync(new JsonPatchDocument
            {
                new JsonPatchOperation { Operation = Operation.Add, Path = "/fields/System.Title", Value = "EvreTix Issues" }
            }, "Tests", "Epic");
        }

        await _service.CreateEpicIfNotExist();

        AssertTree(await TreeByTitle());
    }

    [Fact]
    public async Task CreateItem_FilesBugsUnderTheirStoryWithAttachments()
    {
        await _service.CreateEpicIfNotExist();
        // This file is uploaded first and then attached by URL alone; the second attachment below
        // carries bytes that CreateItem uploads itself.
        var linked = await _service.UploadAttachment(new DevOpsAttachment { Name = "linked.txt", Content = new MemoryStream(new byte[] { 1, 2 }) });
        var attachments = new List<DevOpsAttachment>
        {
            new() { Url = linked.Url, Comment = "by url" },
            new() { Name = "log.txt", Content = new MemoryStream(new byte[] { 7, 8, 9 }), Comment = "uploaded" }
        };

        var webBug = await FileBug("WEB", "Checkout fails", attachments);
        var appBug = await FileBug("APP", "App crashes");

        var tree = await TreeByTitle();
        // Relations must be expanded, or web.Relations would not list the attached files.
        var web = await _service.ViewItem(webBug.Id.Value, WorkItemExpand.Relations);
        AssertUnder(web, tree["Web Reported"], "Bug");
        AssertUnder(tree["App crashes"], tree["App Reported"], "Bug");
        Assert.Equal("Checkout fails steps", web.Fields["Microsoft.VSTS.TCM.ReproSteps"]);
        var files = web.Relations.Where(r => r.Rel == "AttachedFile").ToList();
        // The attachment given by URL keeps exactly that URL.
        Assert.Equal(new[] { linked.Url }, files.Where(f => (string)f.Attributes["comment"] == "by url").Select(f => f.Url));
        var uploaded = files.Single(f => (string)f.Attributes["comment"] == "uploaded").Url;
        var bytes = await _service.DownloadAttachment(new DevOpsAttachmentRequest
        {
            ProjectGuid = ProjectGuid(web),
            AttachmentGuid = new Guid(uploaded.Split("/attachments/")[1].Split('?')[0]),
            FileName = "log.txt"
        });
        Assert.Equal(new byte[] { 7, 8, 9 }, bytes);
    }

    [Fact]
    public async Task UpdateItem_WritesBugTextToReproStepsByStoredType()
    {
        await _service.CreateEpicIfNotExist();
        var bug = await FileBug("WEB", "Login slow");

        var response = await _service.UpdateItem(new DevOpsActionRequest
        {
            Id = bug.Id.Value, Title = "Login very slow", Description = "Open login", Type = DevOpsItemType.Task, SourceIssue = "WEB"
        });

        Assert.True(response.Success, response.Message);
        var item = await _service.ViewItem(bug.Id.Value, WorkItemExpand.None);
        Assert.Equal("Login very slow", item.Fields["System.Title"]);
        Assert.Equal("Open login", item.Fields["Microsoft.VSTS.TCM.ReproSteps"]);
        Assert.False(item.Fields.ContainsKey("System.Description"));
        // ChangedDate must move forward, which proves that the update was stored.
        Assert.True((DateTime)item.Fields["System.ChangedDate"] > (DateTime)bug.Fields["System.ChangedDate"]);
    }

    [Fact]
    public async Task ListItems_FiltersAndPagesThroughTheSession()
    {
        await _service.CreateEpicIfNotExist();
        var web = new List<int>();
        foreach (var title in new[] { "W1", "W2", "W3" })
        {
            web.Add((await FileBug("WEB", title)).Id.Value);
        }
        var app = (await FileBug("APP", "A1")).Id.Value;
        // The window runs from one day before now to one day after, and PageSize 3 splits the four
        // filed bugs into pages of 3 and 1.
        WorkItemFilterRequest Filter() => new() { FromDate = DateTime.Now.AddDays(-1), ToDate = DateTime.Now.AddDays(1), PageSize = 3 };
        async Task<int[]> Ids(WorkItemFilterRequest r) => (await _service.ListItems(r)).WorkItems.Select(i => i.Id.Value).ToArray();

        // The app story changed last (its bug was filed last), so its bugs come first.
        var first = await _service.ListItems(Filter());
        Assert.Equal(new[] { app, web[0], web[1] }, first.WorkItems.Select(i => i.Id.Value));
        var next = Filter();
        // Reusing the first call's Session with PageIndex 1 returns the one remaining bug.
        next.Session = first.Session;
        next.PageIndex = 1;
        Assert.Equal(new[] { web[2] }, await Ids(next));

        var appOnly = Filter();
        appOnly.SourceIssue = "APP";
        Assert.Equal(new[] { app }, await Ids(appOnly));
        var byTitle = Filter();
        // None of the bug titles W1 to W3 contains "web rep", yet all three web bugs are expected
        // in filing order.
        byTitle.Title = "web rep";
        Assert.Equal(web.ToArray(), await Ids(byTitle));
        var byAssignee = Filter();
        byAssignee.Assignee = "someone.else@evretix.test";
        Assert.Empty(await Ids(byAssignee));
        byAssignee.Assignee = _option.AssignedTo;
        // All four bugs match the configured assignee, but PageSize 3 caps the page at 3.
        Assert.Equal(3, (await Ids(byAssignee)).Length);
        var past = Filter();
        past.FromDate = DateTime.Now.AddDays(-9);
        // The window ends two days ago, so nothing filed during the test can fall inside it.
        past.ToDate = DateTime.Now.AddDays(-2);
        Assert.Empty(await Ids(past));
    }

    [Fact]
    public async Task GetCommentList_ReturnsTheItemsComments()
    {
        await _service.CreateEpicIfNotExist();
        var bug = await FileBug("APP", "Push missing");
        using (var client = Client())
        {
            // The comments are added directly through the client, so only GetCommentList is under
            // test; their order must be kept.
            await client.AddCommentAsync("Seen on Android 14", ProjectGuid(bug), bug.Id.Value);
            await client.AddCommentAsync("Fixed in 2.1", ProjectGuid(bug), bug.Id.Value);
        }

        var comments = await _service.GetCommentList(ProjectGuid(bug), bug.Id.Value);

        Assert.Equal(new[] { "Seen on Android 14", "Fixed in 2.1" }, comments.Comments.Select(c => c.Text));
    }

    [Fact]
    public async Task ErrorPaths_NoTreeUnknownSourceAndIncompleteUploads()
    {
        // No tree exists yet, so CreateItem reports failure with a message instead of throwing.
        var early = await _service.CreateItem(new DevOpsActionRequest { Title = "Too early", Type = DevOpsItemType.Bug, SourceIssue = "WEB" });
        Assert.False(early.Success);
        Assert.Equal("Epic not found, please refresh the page", early.Message);

        await _service.CreateEpicIfNotExist();
        // The tree has stories only for WEB and APP, so the source "IOS" has nowhere to go.
        var unknown = await _service.CreateItem(new DevOpsActionRequest { Title = "Where", Type = DevOpsItemType.Bug, SourceIssue = "IOS" });
        Assert.False(unknown.Success);
        Assert.NotNull(unknown.Message);

        // An upload with no Content throws a plain Exception; an upload with no Name fails with a
        // different message.
        var noContent = await Assert.ThrowsAsync<Exception>(() => _service.UploadAttachment(new DevOpsAttachment { Name = "a.txt" }));
        Assert.Equal("Binary content is required", noContent.Message);
        var noName = await Assert.ThrowsAsync<Exception>(() => _service.UploadAttachment(new DevOpsAttachment { Content = new MemoryStream(new byte[] { 1 }) }));
        Assert.Equal("File Name is required", noName.Message);
    }
}
