/*
 * Lists storage backend kinds: Azure, AWSS3 and Alicloud.
 */
namespace EvreTix.Core.Common.Enums
{
    public enum StorageType
    {
        Azure,
        AWSS3,
        Alicloud,
    }
}
