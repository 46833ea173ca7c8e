// Stand-in for DevExtreme.AspNet.Mvc.DataSourceLoadOptionsBinder (DevExtreme ASP.NET MVC, not available here): only the members this program calls.
using System.Collections;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DevExtreme.AspNet.Mvc;

public class DataSourceLoadOptionsBinder : IModelBinder
{
    /// <summary>
    /// Only these keys are read, so isCountQuery and isSummaryQuery, which the DevExtreme binder
    /// also parses, stay false here.
    /// </summary>
    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        var options = new DataSourceLoadOptions();
        string Value(string key) => bindingContext.ValueProvider.GetValue(key).FirstValue;
        T Json<T>(string key) { var v = Value(key); return string.IsNullOrEmpty(v) ? default : JsonConvert.DeserializeObject<T>(v); }
        bool.TryParse(Value("requireTotalCount"), out var rtc); options.RequireTotalCount = rtc;
        bool.TryParse(Value("requireGroupCount"), out var rgc); options.RequireGroupCount = rgc;
        int.TryParse(Value("skip"), out var skip); options.Skip = skip;
        int.TryParse(Value("take"), out var take); options.Take = take;
        options.Sort = Json<DevExtreme.AspNet.Data.SortingInfo[]>("sort");
        options.Group = Json<DevExtreme.AspNet.Data.GroupingInfo[]>("group");
        options.Filter = Plain(Json<JToken>("filter")) as IList;
        options.TotalSummary = Json<DevExtreme.AspNet.Data.SummaryInfo[]>("totalSummary");
        options.GroupSummary = Json<DevExtreme.AspNet.Data.SummaryInfo[]>("groupSummary");
        options.Select = Json<string[]>("select");
        bindingContext.Result = ModelBindingResult.Success(options);
        return Task.CompletedTask;
    }

    // A filter's nested conditions become lists of plain values, as the loader and the program read them.
    static object Plain(JToken token) => token is JArray array ? array.Select(Plain).ToList() : (token as JValue)?.Value;
}
