namespace EvreTix.Core.Common.Types;

/// <summary>
/// One page of results with the figures of the paging that produced it.
/// </summary>
public class PagedResult<T>
{
    public IEnumerable<T> Items { get; }
    public int CurrentPage { get; }
    public int ResultsPerPage { get; }
    public int TotalPages { get; }
    public long TotalResults { get; }

    public PagedResult(IEnumerable<T> items, int currentPage, int resultsPerPage, int totalPages, long totalResults)
    {
        Items = items;
        CurrentPage = currentPage;
        ResultsPerPage = resultsPerPage;
        TotalPages = totalPages;
        TotalResults = totalResults;
    }
}
