/*
 * Storage request and result shapes: an upload adds bytes, content type, access right and an
 * optional content disposition to the base key, and a response lists stored items as bytes or as a
 * stream.
 */
namespace EvreTix.Core.Common.Entities;

public class UploadStorageEntity : StorageEntity
{
    public byte[] BytesData { get; set; }
    /// <summary>
    /// Uploads are labelled as JPEG unless the caller sets another type.
    /// </summary>
    public string ContentType { get; set; } = "image/jpeg";
    public AccessRight AccessRight { get; set; }
    public OptionalMetadata? OptionalMetadata { get; set; }
}

public class OptionalMetadata
{
    public string? ContentDisposition { get; set; }
}

public class StorageEntity
{
    public string? KeyValue { get; set; }
}

public class StorageResponse
{
    public bool Status { get; set; }
    public string? Message { get; set; }
    public List<StorageItem>? Items { get; set; }
}

public class StorageItem
{
    public string Url { get; set; }
    public string Name { get; set; }
    public byte[]? Content { get; set; }
    public Stream? ContentStream { get; set; }
    public string? ContentType { get; set; }
}
