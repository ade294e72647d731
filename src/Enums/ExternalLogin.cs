/*
 * Lists external login kinds: NONE, GOOGLE and APPLE.
 */
namespace EvreTix.Core.Common.Enums
{
    public enum ExternalLogin
    {
        NONE,
        GOOGLE,
        APPLE,
    }
}
