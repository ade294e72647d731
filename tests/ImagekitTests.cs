/*
 * Uploads bytes through ImagekitWrapper, splits the resulting path into folder and file name, and
 * deletes by URL or by key.
 */
using EvreTix.Core.Common.Imagekit;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Microsoft.Extensions.Options.Options;

namespace EvreTix.Core.Common.Tests;

// Job 24: ImagekitWrapper over the Imagekit SDK replacement (files kept in memory per URL endpoint).
public class ImagekitTests
{
    private static readonly ImagekitOption Settings = TestSettings.Configuration.GetOptions<ImagekitOption>("Imagekit");

    /// <summary>
    /// Each call builds a new wrapper over the same shared options.
    /// </summary>
    private static ImagekitWrapper Wrapper() => new ImagekitWrapper(NullLogger<ImagekitWrapper>.Instance, Create(Settings));

    [Fact]
    public async Task UploadsWithUniqueNameAndDeletesByResourceUrl()
    {
        var imagekit = Wrapper();
        // A fresh folder per run keeps its files apart from those of other runs.
        var folder = $"tests/{Guid.NewGuid():N}";

        // Uploading by resource URL renames the file to "photo_" plus a unique part while keeping
        // the .jpg extension.
        var url = await imagekit.UploadAsyncWithResourceUrl(new byte[] { 1, 2, 3 }, folder + "/photo.jpg");
        Assert.StartsWith($"{Settings.Url}/{folder}/photo_", url);
        Assert.EndsWith(".jpg", url);
        // GeneratePath splits the URL back into the folder given at upload and the final file
        // name.
        var (urlFolder, fileName) = imagekit.GeneratePath(url);
        Assert.Equal(folder, urlFolder);
        Assert.Equal(Path.GetFileName(url), fileName);

        await imagekit.DeleteAsync(url);
        // Nothing of that name is left to delete.
        await Assert.ThrowsAnyAsync<Exception>(() => imagekit.DeleteAsync(url));
    }

    [Fact]
    public async Task UploadsUnderItsOwnNameAndDeletesByKey()
    {
        var imagekit = Wrapper();
        var key = $"tests/{Guid.NewGuid():N}/photo.jpg";

        // Passing false keeps the file's own name, so the key itself can be used for delete.
        await imagekit.UploadAsync(new byte[] { 1, 2, 3 }, key, false);
        Assert.Equal((Path.GetDirectoryName(key), "photo.jpg"), imagekit.GeneratePath(key));
        await imagekit.DeleteAsync(key);
        await Assert.ThrowsAnyAsync<Exception>(() => imagekit.DeleteAsync(key));

        // An upload the service refuses (no bytes) comes back as an exception.
        var failed = await Assert.ThrowsAsync<Exception>(() => imagekit.UploadAsync(Array.Empty<byte>(), key));
        Assert.Equal("Image Upload Failed", failed.Message);
    }
}
