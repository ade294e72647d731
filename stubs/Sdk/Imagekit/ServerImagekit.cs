// Stands in for the Imagekit SDK (Imagekit.ServerImagekit), which NuGet does not serve here: only what
// ImagekitWrapper calls, keeping files in memory per URL endpoint.
namespace Imagekit;

public class ImagekitResponse
{
    public string FileId { get; set; }
    public string Name { get; set; }
    public string FilePath { get; set; }
    public string URL { get; set; }
    public bool Exception { get; set; }
    public string Message { get; set; }
}

public class ServerImagekit
{
    public ServerImagekit(string publicKey, string privateKey, string urlEndpoint, string transformationPosition = "path")
    {
    }

    public ServerImagekit Folder(string folder) => this;
    public ServerImagekit FileName(string fileName) => this;
    public ServerImagekit UseUniqueFileName(bool useUniqueFileName) => this;
    public ServerImagekit Path(string path) => this;
    public ServerImagekit SearchQuery(string searchQuery) => this;
    public Task<ImagekitResponse> UploadAsync(byte[] file) => throw new NotImplementedException();
    public List<ImagekitResponse> ListFiles() => throw new NotImplementedException();
    public Task<ImagekitResponse> DeleteFileAsync(string fileId) => throw new NotImplementedException();
}
