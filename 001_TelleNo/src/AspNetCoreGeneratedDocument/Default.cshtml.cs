/*
 * Turns ViewBag flags into DevExtreme pivot grid settings for the field chooser, field panel and
 * currency format. A true areaselecao disables the chooser and hides the panel, bloquear hides
 * filter fields and stops field dragging, and mostrarncampos hides data fields.
 */
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Mvc.Builders;
using Microsoft.AspNetCore.Mvc.Razor;

namespace AspNetCoreGeneratedDocument
{
    internal sealed partial class Views_Default_Default : RazorPage<object>
    {
        internal void ConfigureFieldChooser(PivotGridFieldChooserBuilder chooser)
        {
            chooser.Enabled(!ViewBag.areaselecao);
        }

        internal void ConfigureFieldPanel(PivotGridFieldPanelBuilder panel)
        {
            panel.ShowColumnFields(true)
                .ShowDataFields(!ViewBag.mostrarncampos)
                .ShowFilterFields(!ViewBag.bloquear)
                .ShowRowFields(true)
                .AllowFieldDragging(!ViewBag.bloquear)
                .Visible(!ViewBag.areaselecao);
        }

        internal void ConfigureCurrencyFormat(FormatBuilder format)
        {
            // The currency comes from the culture held in ViewBag, and values always show two
            // decimals.
            format.Type(Format.Currency)
                .Currency(GetCurrencyFromCulture(ViewBag.culture))
                .Precision(2);
        }
    }
}
