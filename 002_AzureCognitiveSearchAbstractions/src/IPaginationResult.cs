/*
 * Result of an executed query: an optional total count, asynchronously streamed items, and facet
 * lists keyed by string.
 */
namespace AzureCognitiveSearch.Abstractions;

public interface IPaginationResult<out TResult>
{
    long? Count { get; }
    IAsyncEnumerable<TResult> Items { get; }
    IDictionary<string, IEnumerable<IFacetResult>> Facets { get; }
}
