/*
 * Declares cache backend kinds, of which only Redis exists.
 */
namespace EvreTix.Core.Common.Enums
{
    public enum CacheType
    {
        Redis
    }
}
