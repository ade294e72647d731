/*
 * Declares three access levels: private, public read, and public read-write.
 */
namespace EvreTix.Core.Common.Entities
{
    public enum AccessRight
    {
        PRIVATE,
        PUBLIC_READ,
        PUBLIC_READWRITE
    }
}
