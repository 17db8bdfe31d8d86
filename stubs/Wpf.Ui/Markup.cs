// Stand-in for the WPF-UI library (not served here): the {ui:SymbolIcon} markup extension.
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension() { }

    public SymbolIconExtension(SymbolRegular symbol) => Symbol = symbol;

    public SymbolRegular Symbol { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(Symbol);
}
