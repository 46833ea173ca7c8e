/*
 * Contract for building expression-tree queries and executing them asynchronously into a paged
 * result with count, items and facets.
 */
using System.Linq.Expressions;

namespace AzureCognitiveSearch.Abstractions;

public interface IAzureQueryProvider
{
    IAzureQueryable<TResult> CreateQuery<TResult>(Expression expression);
    Task<IPaginationResult<TResult>> ExecuteAsync<TResult>(Expression expression, CancellationToken token);
}
