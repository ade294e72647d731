namespace EvreTix.Core.Common.Types;

/// <summary>
/// Marks the criteria a filter narrows results by.
/// </summary>
public interface IQuery
{
}
