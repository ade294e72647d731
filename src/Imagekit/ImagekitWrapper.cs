/*
 * Wraps an ImageKit ServerImagekit client for uploading and deleting files addressed by a key
 * path. InitConfig builds the client either from bound options or from explicit keys and an
 * endpoint. Each operation first splits the key into a folder and a file name with GeneratePath.
 * Failures are logged and rethrown to the caller.
 */
using EvreTix.Core.Common.Options;
using Imagekit;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EvreTix.Core.Common.Imagekit;

public class ImagekitWrapper
{
    private readonly ILogger<ImagekitWrapper> _logger;
    private readonly IOptions<ImagekitOption> _options;
    private string _PublicKey { get; set; }
    private string _PrivateKey { get; set; }
    private string _UrlEndpoint { get; set; }
    public ServerImagekit ImageClient { get; set; }

    public ImagekitWrapper(ILogger<ImagekitWrapper> logger, IOptions<ImagekitOption> option)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = option;
        this.InitConfig();
    }

    /// <summary>
    /// This constructor leaves _options unset, so ImageClient stays null until the four-argument
    /// InitConfig is called; the options-based InitConfig would fail here.
    /// </summary>
    public ImagekitWrapper(ILogger<ImagekitWrapper> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Both overloads replace ImageClient and return this so that calls can be chained;
    /// transformationPath goes straight to the client.
    /// </summary>
    public ImagekitWrapper InitConfig(string transformationPath = "path")
    {
        _PublicKey = _options.Value.PublicKey;
        _PrivateKey = _options.Value.PrivateKey;
        _UrlEndpoint = _options.Value.Url;
        ImageClient = new ServerImagekit(_PublicKey, _PrivateKey, _UrlEndpoint, transformationPath);
        return this;
    }

    public ImagekitWrapper InitConfig(string publicKey, string privateKey, string urlEndpoint, string transformationPath = "path")
    {
        _PublicKey = publicKey;
        _PrivateKey = privateKey;
        _UrlEndpoint = urlEndpoint;
        ImageClient = new ServerImagekit(_PublicKey, _PrivateKey, _UrlEndpoint, transformationPath);

        return this;
    }

    /// <summary>
    /// Performs the same upload but discards the returned URL.
    /// </summary>
    public async Task UploadAsync(byte[] byteToUpload, string keyName, bool UniqueFileName = true)
    {
        await this.UploadAsyncWithResourceUrl(byteToUpload, keyName, UniqueFileName);
    }

    public async Task<string> UploadAsyncWithResourceUrl(byte[] byteToUpload, string keyName, bool UniqueFileName = true)
    {
        try
        {
            var (folder, filename) = this.GeneratePath(keyName);
            // With UniqueFileName true the service may store a changed name, so the returned URL
            // is the address to rely on.
            var response = await ImageClient.Folder(folder).FileName(filename).UseUniqueFileName(UniqueFileName).UploadAsync(byteToUpload);
            if (response.Exception)
            {
                // The service reports failure through this flag rather than by throwing; the
                // exception thrown next is caught below, logged again and rethrown.
                _logger.LogError("{MethodName}: Error encountered on server. Message:'" + response.Message + "'", nameof(Imagekit) + "." + nameof(this.UploadAsyncWithResourceUrl));
                throw new Exception("Image Upload Failed");
            }

            return response.URL;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unknown encountered on server. Message:'{0}' when writing an object", ex.Message);
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(Imagekit) + "." + nameof(this.UploadAsyncWithResourceUrl));
            throw;
        }
    }

    public async Task DeleteAsync(string keyName)
    {
        try
        {
            var (folder, filename) = this.GeneratePath(keyName);
            // Looks the file up by exact name within the folder to get its FileId, calling
            // ListFiles synchronously. The first match is deleted, and with no match a null id is
            // passed to the delete.
            var files = ImageClient.Folder(folder).Path(folder).SearchQuery($"name=\"{filename}\"").ListFiles();
            var response = await ImageClient.Folder(folder).FileName(filename).DeleteFileAsync(files.FirstOrDefault()?.FileId);
            if (response.Exception)
            {
                _logger.LogError("{MethodName}: Error encountered on server. Message:'" + response.Message + "'", nameof(Imagekit) + "." + nameof(this.DeleteAsync));
                throw new Exception("Image Deletion Failed");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unknown encountered on server. Message:'{0}' when deleting an object", ex.Message);
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(Imagekit) + "." + nameof(this.DeleteAsync));
            throw;
        }
    }
    
    /// <summary>
    /// Splits a key into a folder and a file name: "events/posters/a.png" gives ("events/posters",
    /// "a.png"), and "a.png" alone gives an empty folder. A key that begins with the endpoint has
    /// its folder made relative to it, and backslashes become slashes.
    /// </summary>
    public (string folder,string filename) GeneratePath(string keyName)
    {
        var filename = Path.GetFileName(keyName);
        var folder = Path.GetDirectoryName(keyName);

        if (keyName.StartsWith(_UrlEndpoint))
        {
            folder = Path.GetRelativePath(_UrlEndpoint,folder);
        }

        return (folder.Replace(@"\", "/"), filename);
    }
}
