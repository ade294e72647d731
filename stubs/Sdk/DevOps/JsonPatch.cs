// Stands in for the JSON patch types of the Azure DevOps client (Microsoft.VisualStudio.Services.WebApi.Patch),
// which NuGet does not serve here: the document DevOpsService builds to create and update work items.
namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation
    {
        Add,
        Remove,
        Replace
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        public Operation Operation { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}
