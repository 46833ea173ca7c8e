/*
 * One facet entry: a string value paired with a count that may be null.
 */
namespace AzureCognitiveSearch.Abstractions;

public interface IFacetResult
{
    string Value { get; set; }
    long? Count { get; set; }
}
