// Example: a provider over an in-memory list that answers the abstractions' queries.
using System.Linq.Expressions;
using AzureCognitiveSearch.Abstractions;

// Builds a provider over three strings, runs a StartsWith lambda through ExecuteAsync and prints
// the hit count, the hits and the facet counts. ListProvider compiles a lambda expression into a
// predicate, and any other expression selects every item. Its facets group the hits by first word,
// so this run prints count 2, both dashboard lines and "dashboard: 2".
var provider = new ListProvider<string>(["dashboard vendas", "dashboard compras", "relatório caixa"]);
// The constant null expression is not a lambda, so executing this query would match every item;
// the call below passes the filter directly instead.
IAzureQueryable<string> all = provider.CreateQuery<string>(Expression.Constant(null, typeof(string)));
Expression<Func<string, bool>> filter = s => s.StartsWith("dashboard");
var page = await all.Provider.ExecuteAsync<string>(filter, CancellationToken.None);
Console.WriteLine($"count: {page.Count}");
await foreach (var item in page.Items) Console.WriteLine(item);
foreach (var facet in page.Facets["first word"]) Console.WriteLine($"{facet.Value}: {facet.Count}");

sealed class ListProvider<T>(List<T> items) : IAzureQueryProvider
{
    public IAzureQueryable<TResult> CreateQuery<TResult>(Expression expression) => new Query<TResult>(expression, this);

    public Task<IPaginationResult<TResult>> ExecuteAsync<TResult>(Expression expression, CancellationToken token)
    {
        // A lambda whose delegate is not Func<TResult, bool> makes this cast throw
        // InvalidCastException.
        var predicate = expression is LambdaExpression lambda ? (Func<TResult, bool>)lambda.Compile() : _ => true;
        // OfType drops null items and items of other types, so ToString below always has a
        // non-null value.
        var hits = items.OfType<TResult>().Where(predicate).ToList();
        var facets = hits.GroupBy(h => h!.ToString()!.Split(' ')[0])
            .Select(g => (IFacetResult)new Facet { Value = g.Key, Count = g.Count() }).ToList();
        return Task.FromResult<IPaginationResult<TResult>>(new Page<TResult>(hits, facets));
    }
}

sealed record Query<T>(Expression Expression, IAzureQueryProvider Provider) : IAzureQueryable<T>
{
    public Type Type => typeof(T);
}

sealed class Facet : IFacetResult
{
    public string Value { get; set; } = "";
    public long? Count { get; set; }
}

sealed class Page<T>(List<T> hits, List<IFacetResult> facets) : IPaginationResult<T>
{
    public long? Count => hits.Count;
    public IAsyncEnumerable<T> Items => hits.ToAsyncEnumerable();
    /// <summary>
    /// There is a single facet group, under the key "first word", holding the facets computed from
    /// the hits.
    /// </summary>
    public IDictionary<string, IEnumerable<IFacetResult>> Facets { get; } = new Dictionary<string, IEnumerable<IFacetResult>> { ["first word"] = facets };
}
