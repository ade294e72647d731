/*
 * Declares filtering of a sequence by a query into a PagedResult instead of a plain sequence.
 */
namespace EvreTix.Core.Common.Types;

public interface IPagedFilter<TResult, in TQuery> where TQuery : IQuery
{
    PagedResult<TResult> Filter(IEnumerable<TResult> values, TQuery query);
}
