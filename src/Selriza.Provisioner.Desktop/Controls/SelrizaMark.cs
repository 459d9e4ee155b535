/*
 * The brand mark in the title bar, drawn in its plainest form: an accent-green S of two rounded
 * bars joined at opposite ends, scaled to the control's size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Selriza.Provisioner.Desktop.Controls;

public sealed class SelrizaMark : Control
{
    private static readonly IPen Stroke = new Pen(new SolidColorBrush(Color.Parse("#00E889")), 3, lineCap: PenLineCap.Round);

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        var geometry = StreamGeometry.Parse(FormattableString.Invariant(
            $"M{width * 0.85},{height * 0.15} L{width * 0.15},{height * 0.15} L{width * 0.15},{height * 0.5} L{width * 0.85},{height * 0.5} L{width * 0.85},{height * 0.85} L{width * 0.15},{height * 0.85}"));
        context.DrawGeometry(null, Stroke, geometry);
    }
}
