/*
 * Builds the line-art illustrations for each break kind as WPF elements. Draw picks a drawing by
 * key and adds stroked paths and circles to one canvas through two local helpers, which share that
 * canvas and the ink brush. It then wraps the canvas in a Viewbox so a single set of coordinates
 * serves any display size. Any key without its own case, including "breathe" from All, gets the
 * breathing circle, which is also the only drawing that can animate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Blink.Ui;

// The break illustrations. All are drawn on a 120x120 canvas with the same stroke weights, so nothing looks like a
// separate icon set. Animation is limited to a slow breathing scale.
public static class Art
{
    /// <summary>Keys and labels, for pickers.</summary>
    public static readonly (string Key, string Label)[] All =
    {
        ("far", "Looking far away"), ("blink", "Closed eye"), ("palm", "Resting eyes"), ("roll", "Moving the eyes"), ("near", "Near and far"),
        ("stand", "Standing stretch"), ("neck", "Neck"), ("shoulders", "Shoulders"), ("wrist", "Hands and wrists"), ("walk", "Walking"),
        ("water", "Glass of water"), ("posture", "Sitting well"), ("breathe", "Breathing circle"),
    };

    /// <summary>
    /// Builds new elements on every call. Size sets both sides of the returned Viewbox, and animate
    /// only matters in the default case.
    /// </summary>
    public static FrameworkElement Draw(string key, double size, Brush? ink = null, bool animate = false)
    {
        // The helpers D and C read ink when they run, so the fallback brush has to be in place
        // before the switch starts drawing.
        ink ??= Kit.Fg;
        // Every path and circle below uses this fixed 120x120 coordinate space, whatever size is
        // requested.
        var c = new Canvas { Width = 120, Height = 120 };
        switch (key)
        {
            case "far": // distant range behind a near eye: eyes should travel to the far line, not stay on the screen
                // Path strings use the WPF path mini-language: M moves, L draws a line, Q draws a
                // quadratic curve and Z closes the shape. The number after each string is the
                // stroke thickness.
                D("M14,48 L40,20 L56,36 L74,14 L106,48", 4); C(98, 14, 5, opacity: .55);
                D("M20,84 Q60,56 100,84 Q60,112 20,84 Z", 4.5); C(60, 84, 9, filled: true);
                break;
            case "blink": // closed eyelid arc with lashes below
                D("M14,54 Q60,94 106,54", 4.5);
                D("M28,70 L21,83", 4.5); D("M47,79 L43,93", 4.5); D("M73,79 L77,93", 4.5); D("M92,70 L99,83", 4.5);
                break;
            case "palm": // relaxed hands resting over closed eyes
                D("M36,62 Q60,82 84,62", 4.5);
                D("M16,92 Q8,46 40,28", 4.5); D("M104,92 Q112,46 80,28", 4.5);
                D("M60,10 L60,20", 4); D("M42,14 L46,23", 4); D("M78,14 L74,23", 4);
                break;
            case "roll": // eyeball with an iris to follow and a rotation ring around it
                D("M24,60 Q60,32 96,60 Q60,88 24,60 Z", 4.5);
                C(60, 60, 8, filled: true);
                // The A command draws a radius-46 arc with the sweep flag set. The second path
                // adds two short strokes from the arc's end point, which form an arrowhead.
                D("M26,30 A46,46 0 0 1 94,30", 4); D("M94,30 L83,29 M94,30 L90,19", 4);
                D("M94,90 A46,46 0 0 1 26,90", 4); D("M26,90 L37,91 M26,90 L30,101", 4);
                break;
            case "near": // eye and a building at the same time
                D("M8,62 Q32,42 56,62 Q32,82 8,62 Z", 4.5);
                C(32, 62, 6, filled: true);
                D("M70,92 L70,50 Q70,42 76,42 Q82,42 82,50 L82,92", 4.5);
                D("M94,36 L104,18 L114,36 Z", 4);
                break;
            case "stand": // stick figure with arms up
                C(60, 26, 9);
                D("M60,36 L60,76", 4.5);
                D("M60,46 L40,16", 4.5); D("M60,46 L80,16", 4.5);
                D("M60,76 L46,108", 4.5); D("M60,76 L74,108", 4.5);
                break;
            case "neck": // chin down and turning
                D("M22,104 Q60,80 98,104", 4.5);
                D("M60,88 L62,76", 4.5);
                C(68, 54, 20);
                D("M30,34 Q50,10 78,16", 4); D("M78,16 L68,13 M78,16 L71,24", 4);
                break;
            case "shoulders": // shrug
                C(60, 38, 14);
                D("M26,92 Q60,62 94,92", 4.5);
                D("M14,74 L14,46 M14,46 L8,54 M14,46 L20,54", 4);
                D("M106,74 L106,46 M106,46 L100,54 M106,46 L112,54", 4);
                break;
            case "wrist": // hand shaking out
                D("M44,108 L44,62 Q44,56 50,56 L76,56 Q82,56 82,62 L82,108", 4.5);
                D("M50,56 L50,28", 4.5); D("M60,56 L60,18", 4.5); D("M70,56 L70,22", 4.5); D("M79,57 L84,34", 4.5);
                D("M44,80 L28,64", 4.5);
                break;
            case "walk": // stick figure striding, arms swung
                C(64, 22, 9);
                D("M62,32 L56,70", 4.5);
                D("M60,44 L44,58", 4.5); D("M60,44 L78,56", 4.5);
                D("M56,70 L40,106", 4.5); D("M56,70 L74,96 L88,100", 4.5);
                break;
            case "water": // glass with a water line
                D("M36,20 L45,104 L75,104 L84,20 Z", 4.5);
                D("M40,52 Q50,45 60,52 Q70,59 80,52", 4);
                break;
            case "posture": // figure sitting upright on a chair
                C(54, 22, 9);
                D("M54,32 L54,72", 4.5); D("M54,72 L84,72", 4.5); D("M84,72 L84,106", 4.5);
                D("M54,46 L74,58", 4.5);
                D("M38,36 L38,106 M38,82 L76,82", 4);
                break;
            default: // breathing circle
                C(60, 60, 18);
                C(60, 60, 34, opacity: .55);
                C(60, 60, 50, opacity: .25);
                if (animate)
                {
                    // The scale is centred on (60,60), the shared centre of the three rings, so
                    // they grow and shrink in place. It starts at .72, matching the first key
                    // frame, so the drawing does not jump when the animation begins.
                    var scale = new ScaleTransform(.72, .72, 60, 60);
                    // A render transform does not change layout, so the Viewbox keeps its size
                    // while the rings pulse inside it.
                    c.RenderTransform = scale;
                    // Each 10-second cycle grows from .72 to 1.0 over the first 4 seconds and
                    // shrinks back over the remaining 6, with sine easing at both ends.
                    var a = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(10) };
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(.72, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4)), new SineEase { EasingMode = EasingMode.EaseInOut }));
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(.72, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(10)), new SineEase { EasingMode = EasingMode.EaseInOut }));
                    // Limiting this slow motion to 20 frames per second reduces rendering work.
                    Timeline.SetDesiredFrameRate(a, 20);
                    // The same timeline drives both axes, which keeps the scaling uniform.
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
                }
                break;
        }
        // The Viewbox scales the canvas as a whole. At size 60, for example, every coordinate and
        // every 4.5 stroke is halved to 2.25.
        return new Viewbox { Width = size, Height = size, Child = c };

        // Adds a stroke-only path. Round caps and joins give the line ends and corners a soft
        // finish.
        void D(string data, double thickness = 4.5)
        {
            c.Children.Add(new Path
            {
                Data = Geometry.Parse(data), Stroke = ink, StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            });
        }
        void C(double x, double y, double r, bool filled = false, double opacity = 1)
        {
            // Here x and y are the centre and r is the radius. Filled circles use the ink as their
            // fill, and opacity dims the whole ring.
            var e = new Ellipse { Width = r * 2, Height = r * 2, Stroke = ink, StrokeThickness = 4.5, Fill = filled ? ink : null, Opacity = opacity };
            // A canvas positions a child by its top-left corner, so the radius is subtracted. For
            // example, C(60,26,9) gives an 18x18 ellipse at left 51, top 17.
            Canvas.SetLeft(e, x - r);
            Canvas.SetTop(e, y - r);
            c.Children.Add(e);
        }
    }
}
