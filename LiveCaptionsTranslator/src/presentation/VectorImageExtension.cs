/*
 * Lets XAML write an image by its source string, and supplies whatever HomeIconSources.Svg returns
 * for that string.
 */
using System;
using System.Windows.Markup;
using System.Windows.Media;

namespace LiveCaptionsTranslator.presentation
{
    [MarkupExtensionReturnType(typeof(ImageSource))]
    public sealed class VectorImageExtension : MarkupExtension
    {
        public VectorImageExtension(string source)
        {
            Source = source;
        }

        public string Source { get; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return HomeIconSources.Svg(Source);
        }
    }
}
