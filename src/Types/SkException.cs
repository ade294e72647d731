namespace EvreTix.Core.Common.Types;

/// <summary>
/// An error with a code that ErrorHandlerMiddleware answers with.
/// </summary>
public class SkException : Exception
{
    public string Code { get; }

    public SkException(string code, string message) : base(message)
    {
        Code = code;
    }
}
