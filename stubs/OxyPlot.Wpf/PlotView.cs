// Plain stand-in for the OxyPlot.Wpf chart control (OxyPlot.Wpf is not served by any registry these machines reach).
// It holds the PlotModel the dashboard gives it and shows the model's title; it draws no chart.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public PlotModel? Model
        {
            get => (PlotModel?)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var title = Model?.Title;
            if (string.IsNullOrEmpty(title))
            {
                return;
            }

            var text = new FormattedText(title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 14, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(text, new Point(8, 8));
        }
    }
}
