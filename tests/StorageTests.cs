/*
 * Runs the same upload, read, list and delete sequence through StorageStrategy against locally run
 * S3, Azure blob and OSS-compatible servers. Strategy bundles one service per provider, built from
 * the configured options. Each test then calls LoadOption with options for a freshly named bucket
 * or container, so tests don't share objects. RoundTrip checks one object end to end, and
 * ListsPastOnePage checks that a listing goes past the first page of results. The failed calls
 * shown report Status false with a Message in a StorageResponse; LoadOption instead throws on
 * options of the wrong provider.
 */
using System.Security.Cryptography;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;
using EvreTix.Core.Common.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Microsoft.Extensions.Options.Options;

namespace EvreTix.Core.Common.Tests;

// Jobs 21-23: StorageStrategy over moto's S3 (15000), Azurite blob (10000) and the Aliyun OSS replacement.
public class StorageTests
{
    /// <summary>
    /// A static constructor runs once before the class is first used, so the variable is in place
    /// before any client is built.
    /// </summary>
    static StorageTests()
    {
        // AWSStorageService builds its client from a region only; the SDK takes the endpoint from this setting.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", TestSettings.Configuration["AWS:EndpointUrlS3"]);
    }

    private static T Settings<T>(string section) where T : new() => TestSettings.Configuration.GetOptions<T>(section);

    /// <summary>
    /// Each call builds new services, so options loaded into one strategy don't carry over to the
    /// next.
    /// </summary>
    private static IStorageStrategy Strategy() => new StorageStrategy(new IStorageService[]
    {
        new AWSStorageService(NullLogger<AWSStorageService>.Instance, Create(Settings<AWSOptions>("AWS"))),
        new AzureStorageService(NullLogger<AzureStorageService>.Instance, Create(Settings<AzureStorageOptions>("AzureStorage"))),
        new AlicloudStorageService(Create(Settings<OSSOptions>("OSS")), NullLogger<AlicloudStorageService>.Instance)
    });

    // Upload, get, get as a stream, list, (check), delete, get again; returns the stream's content type and the last get.
    private static async Task<(string ContentType, StorageResponse Gone)> RoundTrip(IStorageStrategy storage, StorageType type, string key,
        byte[] bytes, string prefix = null, Func<UploadStorageEntity, Task> check = null)
    {
        // The S3 test checks PUBLIC_READ through the object's ACL; text/plain is the type the
        // upload must report back.
        var upload = new UploadStorageEntity { KeyValue = key, BytesData = bytes, ContentType = "text/plain", AccessRight = AccessRight.PUBLIC_READ };
        var up = await storage.UploadAsync(type, upload);
        Assert.True(up.Status, up.Message);
        // The returned URL ends with the key after a slash.
        Assert.EndsWith("/" + key, up.Items.Single().Url);
        Assert.Equal("text/plain", up.Items[0].ContentType);
        var entity = new StorageEntity { KeyValue = key };
        var got = await storage.GetAsync(type, entity);
        Assert.True(got.Status, got.Message);
        Assert.Equal(bytes, got.Items.Single().Content);
        var stream = (await storage.GetStreamAsync(type, entity)).Items.Single();
        var read = new MemoryStream();
        // Copying the content stream out shows the stream read returns the same bytes as the plain
        // get.
        stream.ContentStream.CopyTo(read);
        Assert.Equal(bytes, read.ToArray());
        // KeyValue serves as the listing prefix; with a null prefix the key must still be listed.
        Assert.Contains(key, (await storage.ListAsync(type, new StorageEntity { KeyValue = prefix })).Items.Select(x => x.Name));
        if (check != null)
        {
            await check(upload);
        }
        Assert.True((await storage.DeleteAsync(type, entity)).Status);
        // After the delete the get reports Status false; callers check how each provider fills its
        // Message.
        var gone = await storage.GetAsync(type, entity);
        Assert.False(gone.Status);
        return (stream.ContentType, gone);
    }

    // More keys under "page/" than one listing page holds, and one key outside it: listing "page/" gives all
    // those under it and no other.
    private static async Task ListsPastOnePage(IStorageStrategy storage, StorageType type, int pageSize, Func<string, Task> put)
    {
        // pageSize+1 keys from page/0000 upward, plus "other.txt" outside the prefix; D4 padding
        // keeps the names in listing order, and up to eight uploads run at once.
        await Parallel.ForEachAsync(Enumerable.Range(0, pageSize + 1).Select(i => $"page/{i:D4}").Append("other.txt"),
            new ParallelOptions { MaxDegreeOfParallelism = 8 }, async (key, _) => await put(key));

        var listed = await storage.ListAsync(type, new StorageEntity { KeyValue = "page/" });

        Assert.True(listed.Status, listed.Message);
        // A count of exactly pageSize+1 shows the listing fetched a second page and left out
        // other.txt.
        Assert.Equal(pageSize + 1, listed.Items.Count);
        Assert.All(listed.Items, x => Assert.StartsWith("page/", x.Name));
    }

    [Fact]
    public async Task AWSS3_StoresReadsListsAndDeletes()
    {
        var options = Settings<AWSOptions>("AWS");
        // A GUID bucket name keeps runs apart; the bucket is created with a direct S3 client
        // before the strategy uses it.
        options.S3.BucketName = $"evretix-{Guid.NewGuid():N}";
        using var s3 = new AmazonS3Client(options.S3.AccessKey, options.S3.SecretAccessKey, Amazon.RegionEndpoint.USEast1);
        await s3.PutBucketAsync(options.S3.BucketName);
        var storage = Strategy().LoadOption(StorageType.AWSS3, options);

        var (contentType, gone) = await RoundTrip(storage, StorageType.AWSS3, "docs/a.txt", RandomNumberGenerator.GetBytes(300), check: async upload =>
        {
            var acl = await s3.GetObjectAclAsync(new GetObjectAclRequest { BucketName = options.S3.BucketName, Key = upload.KeyValue });
            // A public-read object carries a READ grant for the AllUsers group URI.
            Assert.Contains(acl.Grants, g => g.Grantee.URI?.EndsWith("/global/AllUsers") == true && g.Permission == S3Permission.READ);
        });
        Assert.Equal("text/plain", contentType);
        // A failed S3 get carries a message; Azure below leaves it null.
        Assert.NotEmpty(gone.Message);
        var none = await storage.ListAsync(StorageType.AWSS3, new StorageEntity { KeyValue = "none/" });
        Assert.True(none.Status, none.Message);
        Assert.Empty(none.Items);
        // 1000 is the S3 listing page limit; the keys are written directly with the S3 client to
        // keep setup short.
        await ListsPastOnePage(storage, StorageType.AWSS3, 1000, key =>
            s3.PutObjectAsync(new PutObjectRequest { BucketName = options.S3.BucketName, Key = key, ContentBody = "x" }));

        // Without LoadOption the settings' bucket is used, which was never created.
        var missing = await Strategy().UploadAsync(StorageType.AWSS3, new UploadStorageEntity { KeyValue = "a.txt", BytesData = new byte[1] });
        Assert.False(missing.Status);
        Assert.NotEmpty(missing.Message);
    }

    [Fact]
    public async Task Azure_StoresReadsListsAndDeletes()
    {
        var options = Settings<AzureStorageOptions>("AzureStorage");
        options.Container = $"evretix-{Guid.NewGuid():N}";
        var container = new BlobContainerClient(options.ConnectionString, options.Container);
        await container.CreateAsync();
        var storage = Strategy().LoadOption(StorageType.Azure, options);

        var (_, gone) = await RoundTrip(storage, StorageType.Azure, "docs/a.txt", RandomNumberGenerator.GetBytes(300), "docs/", async upload =>
            Assert.False((await storage.UploadAsync(StorageType.Azure, upload)).Status));
        Assert.Null(gone.Message);
        // Deleting a blob that is already gone fails with a message.
        var missing = await storage.DeleteAsync(StorageType.Azure, new StorageEntity { KeyValue = "docs/a.txt" });
        Assert.False(missing.Status);
        Assert.NotEmpty(missing.Message);

        // A level that holds a sub-folder lists its blobs and the sub-folder under its prefix.
        foreach (var key in new[] { "a.txt", "docs/b.txt" })
        {
            Assert.True((await storage.UploadAsync(StorageType.Azure, new UploadStorageEntity { KeyValue = key, BytesData = new byte[] { 1 } })).Status);
        }
        var root = await storage.ListAsync(StorageType.Azure, new StorageEntity { KeyValue = "" });
        Assert.True(root.Status, root.Message);
        // At the root, "docs/" is listed as a sub-folder prefix beside the a.txt blob.
        Assert.Equal(new[] { "a.txt", "docs/" }, root.Items.Select(x => x.Name).Order());
        Assert.All(root.Items, x => Assert.Equal($"{container.Uri}/{x.Name}", x.Url));
        Assert.NotNull(root.Items.Single(x => x.Name == "a.txt").ContentType);
        // Folder entries carry no content type, while blobs do.
        Assert.Null(root.Items.Single(x => x.Name == "docs/").ContentType);

        // LoadOption for Azure rejects options belonging to another provider.
        Assert.Throws<NotSupportedException>(() => storage.LoadOption(StorageType.Azure, new AWSOptions()));
        Assert.Throws<NotSupportedException>(() => storage.LoadOption(StorageType.Azure, new OSSOptions()));
    }

    [Fact]
    public async Task Alicloud_StoresReadsListsAndDeletesInParts()
    {
        var options = Settings<OSSOptions>("OSS");
        options.BucketName = $"evretix-{Guid.NewGuid():N}";
        var storage = Strategy().LoadOption(StorageType.Alicloud, options);

        // 2,000,000 bytes go up as three parts of at most 800 KiB; the stored type follows the key's extension.
        var (contentType, gone) = await RoundTrip(storage, StorageType.Alicloud, "docs/a.png", RandomNumberGenerator.GetBytes(2_000_000));
        Assert.Equal("image/png", contentType);
        Assert.NotEmpty(gone.Message);
        // A page size of 100 here means the 101 keys need a second listing page.
        await ListsPastOnePage(storage, StorageType.Alicloud, 100, async key =>
            Assert.True((await storage.UploadAsync(StorageType.Alicloud, new UploadStorageEntity { KeyValue = key, BytesData = new byte[] { 1 } })).Status));
    }
}
