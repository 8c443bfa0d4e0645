/*
 * Draws a scalable controller diagram: a fixed 900 by 470 canvas holds the body outline, the
 * sticks, buttons and D-pad, plus one leader line and caption for each entry in Labels. The
 * constructor adds shapes in drawing order, body first, so the buttons, lines and captions sit on
 * top of it. The Viewbox then scales the finished canvas to the space it gets. Colours come from
 * theme resources through Bind, except the four filled face buttons and their white letters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Shapes = Avalonia.Controls.Shapes;

namespace BriroVex;

// The default gamepad layout drawn as a controller, with lines going from each
// action name to the button it sits on. In a Viewbox, so it scales with the
// space it is given.
internal sealed class GamepadDiagram : Viewbox
{
    /// <summary>
    /// The canvas size in diagram units; every coordinate in Labels and in the path data is in this
    /// space.
    /// </summary>
    private const double Wide = 900, High = 470;

    // Each label: the button it points at, which side of the body it is on and
    // at which height.
    private static readonly (string Text, double X, double Y, bool Left, double Label)[] Labels =
    {
        ("LT  Aim",                      335, 88,  true,  40),
        ("LB  TacCom",                   340, 112, true,  88),
        ("Left stick  Move",             345, 178, true,  150),
        ("Click left stick  Crouch",     345, 178, true,  186),
        ("D-pad up  Grenades",           395, 256, true,  244),
        ("D-pad right  Weapon 1",        412, 272, true,  280),
        ("D-pad left  Weapon 2",         378, 272, true,  316),
        ("D-pad down  Pistol",           395, 288, true,  352),
        ("Back  Scoreboard",             412, 178, true,  412),
        ("RT  Fire",                     565, 88,  false, 40),
        ("RB  Reload",                   560, 112, false, 88),
        ("Y  Point of interest",         557, 148, false, 136),
        ("B  Melee",                     582, 174, false, 172),
        ("A  Run, take cover",           557, 200, false, 208),
        ("X  Use, pick up",              532, 174, false, 244),
        ("Right stick  Look",            505, 272, false, 300),
        ("Click right stick  Zoom",      505, 272, false, 336),
        ("Start  Pause",                 488, 178, false, 412)
    };

    internal GamepadDiagram()
    {
        // Uniform keeps the 900:470 ratio, so the lines stay aligned with their buttons at any
        // size.
        Stretch = Stretch.Uniform;
        // A canvas with explicit size gives the Viewbox a fixed extent to scale, since the canvas
        // children are placed absolutely.
        var canvas = new Canvas { Width = Wide, Height = High };

        // The body.
        var body = new Shapes.Path
        {
            Data = StreamGeometry.Parse(
                "M330 110 C352 94 400 96 420 112 L480 112 C500 96 548 94 570 110 C602 134 640 246 646 310 " +
                "C652 366 606 392 570 348 C548 322 530 298 500 298 L400 298 C370 298 352 322 330 348 " +
                "C294 392 248 366 254 310 C260 246 298 134 330 110 Z"),
            StrokeThickness = 2
        };
        // The path data is mirrored around x = 450 (330 and 570, 420 and 480, 254 and 646 add up
        // to 900), so the body is left–right symmetric.
        Bind(body, Shapes.Path.FillProperty, "FieldBrush");
        Bind(body, Shapes.Path.StrokeProperty, "LineHoverBrush");
        canvas.Children.Add(body);

        // Sticks, face buttons, start and back.
        Ellipse(345, 178, 48, null, default);
        // The stick centres match the Labels points (345,178) and (505,272), so both stick lines
        // start at the stick's centre.
        Ellipse(505, 272, 48, null, default);
        Ellipse(557, 148, 25, "Y", Color.Parse("#B8960B"));
        Ellipse(582, 174, 25, "B", Color.Parse("#B8322C"));
        Ellipse(557, 200, 25, "A", Color.Parse("#3E8E2F"));
        Ellipse(532, 174, 25, "X", Color.Parse("#2B6CB0"));
        // The two small buttons sit at the Back and Start points used by Labels.
        Ellipse(412, 178, 16, null, default);
        Ellipse(488, 178, 16, null, default);

        // D-pad.
        var dpad = new Shapes.Path
        {
            Data = StreamGeometry.Parse(
                "M385 246 h20 v16 h16 v20 h-16 v16 h-20 v-16 h-16 v-20 h16 z")
        };
        // The plus shape spans x 369–421 and y 246–298, centred on (395,272); the four D-pad
        // Labels points sit on its arms.
        Bind(dpad, Shapes.Path.FillProperty, "MutedBrush");
        canvas.Children.Add(dpad);

        foreach (var (text, x, y, left, label) in Labels)
        {
            // Left captions end their line at x 210 and right captions at x 690, just outside the
            // body's outline.
            var end = left ? 210 : 690;
            // The elbow sits 45% of the way from the button to the line's end. For "LT Aim", 335 +
            // (210 − 335) × 0.45 = 278.75, so the line runs (335,88) → (278.75,40) → (210,40).
            var middle = x + ((end - x) * 0.45);
            var line = new Polyline
            {
                Points = { new Point(x, y), new Point(middle, label), new Point(end, label) },
                StrokeThickness = 1,
                Opacity = 0.55
            };
            // Polyline shares the shape Stroke property, so the Path field works here.
            Bind(line, Shapes.Path.StrokeProperty, "MutedBrush");
            canvas.Children.Add(line);

            var name = new TextBlock
            {
                Text = L.T(text),
                FontSize = 14,
                Width = 200,
                TextAlignment = left ? TextAlignment.Right : TextAlignment.Left
            };
            // Left captions occupy x 4–204, right-aligned against the line end at 210. Right
            // captions start at 696, 6 past the line end at 690.
            Canvas.SetLeft(name, left ? 4 : 696);
            // Moving up by 10 roughly centres the 14-size text on the horizontal part of its line.
            Canvas.SetTop(name, label - 10);
            canvas.Children.Add(name);
        }
        // The canvas is only handed to the Viewbox after all shapes and captions are added.
        Child = canvas;

        // A button, optionally filled and with a letter on it.
        void Ellipse(double x, double y, double size, string? text = null, Color? color = null)
        {
            // A Border with corner radius half its size draws a circle; it is used instead of an
            // Ellipse shape so it can hold a letter.
            var circle = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                BorderThickness = new Thickness(2)
            };
            Bind(circle, Border.BorderBrushProperty, "MutedBrush");
            // Only the face buttons pass a colour; the sticks and Start/Back pass default, which
            // is null here and keeps them unfilled.
            if (color is { } colour)
            {
                circle.Background = new SolidColorBrush(colour);
                circle.BorderBrush = null;
            }
            if (text != null)
            {
                // The letter reads against every face button colour.
                circle.Child = new TextBlock
                {
                    Text = text,
                    Foreground = Brushes.White,
                    FontWeight = FontWeight.Bold,
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            // The canvas places a control by its top-left corner, so half the size is taken off to
            // centre it. A 25 button at x 557 gets left 544.5.
            Canvas.SetLeft(circle, x - (size / 2));
            Canvas.SetTop(circle, y - (size / 2));
            canvas.Children.Add(circle);
        }
    }

    /// <summary>
    /// Binds a property to a named resource looked up from the control, so the colour follows that
    /// resource instead of being fixed once.
    /// </summary>
    private static void Bind(Control control, AvaloniaProperty property, string resource) =>
        control.Bind(property, control.GetResourceObservable(resource));
}
