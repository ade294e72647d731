/*
 * Declares filtering of a TResult sequence by a query; TQuery is contravariant and must implement
 * IQuery.
 */
namespace EvreTix.Core.Common.Types;

public interface IFilter<TResult, in TQuery> where TQuery : IQuery
{
    IEnumerable<TResult> Filter(IEnumerable<TResult> values, TQuery query);
}
