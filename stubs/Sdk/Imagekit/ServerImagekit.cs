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
    private static readonly Dictionary<string, List<ImagekitResponse>> _files = new Dictionary<string, List<ImagekitResponse>>();
    private readonly string _urlEndpoint;
    private readonly List<ImagekitResponse> _endpointFiles;
    private string _folder = "";
    private string _fileName;
    private bool _useUniqueFileName = true;
    private string _path = "";
    private string _searchQuery;

    /// <summary>
    /// The keys and transformationPosition are ignored, so no credentials are checked. Files live
    /// in a static list per endpoint, which every instance with that endpoint shares for the life
    /// of the process.
    /// </summary>
    public ServerImagekit(string publicKey, string privateKey, string urlEndpoint, string transformationPosition = "path")
    {
        _urlEndpoint = (urlEndpoint ?? throw new ArgumentNullException(nameof(urlEndpoint))).TrimEnd('/');
        lock (_files)
        {
            if (!_files.TryGetValue(_urlEndpoint, out _endpointFiles))
            {
                _files[_urlEndpoint] = _endpointFiles = new List<ImagekitResponse>();
            }
        }
    }

    public ServerImagekit Folder(string folder)
    {
        _folder = (folder ?? "").Trim('/');
        return this;
    }

    public ServerImagekit FileName(string fileName)
    {
        _fileName = fileName;
        return this;
    }

    public ServerImagekit UseUniqueFileName(bool useUniqueFileName)
    {
        _useUniqueFileName = useUniqueFileName;
        return this;
    }

    public ServerImagekit Path(string path)
    {
        _path = (path ?? "").Trim('/');
        return this;
    }

    public ServerImagekit SearchQuery(string searchQuery)
    {
        _searchQuery = searchQuery;
        return this;
    }

    public Task<ImagekitResponse> UploadAsync(byte[] file)
    {
        if (file == null || file.Length == 0 || string.IsNullOrEmpty(_fileName))
        {
            return Task.FromResult(new ImagekitResponse { Exception = true, Message = "Missing file or fileName parameter for upload" });
        }

        var name = _useUniqueFileName
            ? System.IO.Path.GetFileNameWithoutExtension(_fileName) + "_" + Guid.NewGuid().ToString("N")[..10] + System.IO.Path.GetExtension(_fileName)
            : _fileName;
        var filePath = (_folder.Length == 0 ? "" : "/" + _folder) + "/" + name;
        var uploaded = new ImagekitResponse { FileId = Guid.NewGuid().ToString("N"), Name = name, FilePath = filePath, URL = _urlEndpoint + filePath };
        lock (_endpointFiles)
        {
            _endpointFiles.RemoveAll(x => x.FilePath == filePath);
            _endpointFiles.Add(uploaded);
        }
        return Task.FromResult(uploaded);
    }

    public List<ImagekitResponse> ListFiles()
    {
        // Only a name = "..." clause is read from the search query. Any other expression filters
        // nothing here, where Imagekit would apply it.
        var name = System.Text.RegularExpressions.Regex.Match(_searchQuery ?? "", "name\\s*=\\s*\"([^\"]*)\"");
        lock (_endpointFiles)
        {
            return _endpointFiles
                .Where(x => x.FilePath == (_path.Length == 0 ? "" : "/" + _path) + "/" + x.Name)
                .Where(x => !name.Success || x.Name == name.Groups[1].Value)
                .ToList();
        }
    }

    public Task<ImagekitResponse> DeleteFileAsync(string fileId)
    {
        lock (_endpointFiles)
        {
            var removed = _endpointFiles.RemoveAll(x => x.FileId == fileId) > 0;
            return Task.FromResult(removed
                ? new ImagekitResponse { FileId = fileId }
                : new ImagekitResponse { Exception = true, Message = "The requested file does not exist: " + fileId });
        }
    }
}
