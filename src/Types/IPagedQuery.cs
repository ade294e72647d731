/*
 * Extends IQuery with Page and Results counts plus OrderBy and SortOrder strings for paged,
 * ordered queries.
 */
namespace EvreTix.Core.Common.Types;

public interface IPagedQuery : IQuery
{
    int Page { get; }
    int Results { get; }
    string OrderBy { get; }
    string SortOrder { get; }
}
