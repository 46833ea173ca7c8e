using System.Collections.Generic;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Mvc.Builders;

namespace AspNetCoreGeneratedDocument
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"e5411dd44a3c8a5634bd76c0e4bd015eb2cfeabaa2afbfd95f3c2c47e1340c85", @"/Views/Default/Default.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Default/Default.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Views_Default_Default : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        private string fieldname;
        private string fieldsc;
        private string[] vfields;
        private Dictionary<string, Dictionary<string, string>> labelsDatas;

        /// <summary>
        /// Layout persistence is delegated to browser-side functions, so the save and load
        /// behaviour lives in client script, not here. StorageKey uses fieldname, so each field
        /// value keeps its own saved layout.
        /// </summary>
        internal void ConfigureStateStoring(PivotGridStateStoringBuilder s) {
            s.CustomSave("function() { return custom_save('nao');}").CustomLoad("function() { return custom_load();}").Type(StateStoringType.Custom).Enabled(true).StorageKey(fieldname);
        }

        internal void ConfigureDataSource(PivotGridDataSourceBuilder<object> d) {
            // With RemoteOperations enabled, the server controller must perform grouping and
            // summaries itself. The pc parameter is a JS function, so prepara() runs in the
            // browser on every load request.
            d.RemoteOperations(true).OnLoadError("pivotLoadError").Store(q=>q.Mvc().Controller("PivotGridData").LoadAction("Get").LoadMethod("Post").LoadParams(new {pc = new JS("function() { return prepara();  }") })).Fields(nzm);
        }
    }
}
