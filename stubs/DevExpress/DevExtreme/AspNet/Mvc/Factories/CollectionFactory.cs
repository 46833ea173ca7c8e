// Stand-in for DevExtreme.AspNet.Mvc.Factories.CollectionFactory{TItem} (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc.Factories;

public class CollectionFactory<TItem> where TItem : new()
{
    internal List<TItem> Items { get; } = new List<TItem>();
    public TItem Add() { var item = new TItem(); Items.Add(item); return item; }
}
