// Stand-in for FontAwesome5's SvgAwesome (the WPF icon library is not served here): it draws a
// blank placeholder square in its Foreground brush instead of the icon's art.
using System.Windows;
using System.Windows.Media;

namespace FontAwesome5;

public class SvgAwesome : FrameworkElement
{
    private Brush? _foreground;

    public SvgAwesome()
    {
        Width = 16;
        Height = 16;
    }

    public EFontAwesomeIcon Icon { get; set; }

    public Brush? Foreground
    {
        get => _foreground;
        set
        {
            if (_foreground == value) return;
            _foreground = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(null, new Pen(Foreground, 1.5), new Rect(2, 2, Math.Max(0, ActualWidth - 4), Math.Max(0, ActualHeight - 4)));
    }
}
