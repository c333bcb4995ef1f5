using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

// The 39 glyphs of the gate's inner ring, between the event horizon and the chevrons.
internal static class Glyphs
{
    public static void Add(Canvas gate)
    {
        var muted = new SolidColorBrush(Color.FromRgb(0xBE, 0xD0, 0xE8)); muted.Freeze();
        for (int i = 0; i < 39; i++) {
            // Drawn upright above the centre (radius 172 to 190), then turned into place: it faces the centre.
            var glyph = new Polyline { Stroke = muted, StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round, RenderTransform = new RotateTransform(i * 360.0 / 39, 265, 265) };
            for (int k = 0; k < 4; k++) glyph.Points.Add(new Point(265 + (i * (k + 3) + k) % 11 - 5, 75 + k * 6));
            gate.Children.Add(glyph);
        }
    }
}
