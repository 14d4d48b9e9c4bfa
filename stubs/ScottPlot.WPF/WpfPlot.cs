// Stand-in for ScottPlot.WPF's WpfPlot (the package is not served here): a WPF element that renders its
// ScottPlot Plot through SkiaSharp into a bitmap and feeds mouse and keyboard input to the Plot's
// UserInputProcessor, with the members the Client's charts call.
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Interactivity;
using ScottPlot.Interactivity.UserActions;
using SkiaSharp;

namespace ScottPlot.WPF;

public class WpfPlot : FrameworkElement, IPlotControl
{
    private WriteableBitmap? _bitmap;

    public Plot Plot { get; private set; }
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    /// <summary>
    /// Menu starts null in this stub, so a right click shows no context menu; ScottPlot's WpfPlot
    /// sets up its own WPF context menu by default.
    /// </summary>
    public IPlotMenu? Menu { get; set; }
    public GRContext? GRContext => null;
    public float DisplayScale { get; set; } = 1;

    public WpfPlot()
    {
        Plot = new Plot();
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
        Focusable = true;
        ClipToBounds = true;
        Loaded += (_, _) => DisplayScale = DetectDisplayScale();
    }

    public void Refresh() => InvalidateVisual();

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        Plot.Dispose();
        Plot = plot;
        Multiplot = new Multiplot(plot);
        Refresh();
    }

    public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

    public float DetectDisplayScale()
    {
        var source = PresentationSource.FromVisual(this);
        return source?.CompositionTarget is { } target ? (float)target.TransformToDevice.M11 : 1;
    }

    public void SetCursor(ScottPlot.Cursor cursor) => Cursor = cursor switch
    {
        ScottPlot.Cursor.Hand => Cursors.Hand,
        ScottPlot.Cursor.Wait => Cursors.Wait,
        ScottPlot.Cursor.Cross => Cursors.Cross,
        ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
        ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
        ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
        ScottPlot.Cursor.No => Cursors.No,
        _ => Cursors.Arrow,
    };

    protected override void OnRender(DrawingContext drawingContext)
    {
        int width = (int)(ActualWidth * DisplayScale);
        int height = (int)(ActualHeight * DisplayScale);
        if (width < 1 || height < 1) return;
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            _bitmap = new WriteableBitmap(width, height, 96 * DisplayScale, 96 * DisplayScale, PixelFormats.Pbgra32, null);

        _bitmap.Lock();
        try
        {
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride);
            Plot.ScaleFactor = DisplayScale;
            Plot.Render(surface.Canvas, width, height);
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            _bitmap.Unlock();
        }

        drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    private Pixel PixelOf(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        return new Pixel((float)(p.X * DisplayScale), (float)(p.Y * DisplayScale));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        CaptureMouse();
        var pixel = PixelOf(e);
        IUserAction? action = e.ChangedButton switch
        {
            System.Windows.Input.MouseButton.Left => new LeftMouseDown(pixel),
            System.Windows.Input.MouseButton.Right => new RightMouseDown(pixel),
            System.Windows.Input.MouseButton.Middle => new MiddleMouseDown(pixel),
            _ => null,
        };
        if (action is not null) UserInputProcessor.Process(action);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        var pixel = PixelOf(e);
        IUserAction? action = e.ChangedButton switch
        {
            System.Windows.Input.MouseButton.Left => new LeftMouseUp(pixel),
            System.Windows.Input.MouseButton.Right => new RightMouseUp(pixel),
            System.Windows.Input.MouseButton.Middle => new MiddleMouseUp(pixel),
            _ => null,
        };
        if (action is not null) UserInputProcessor.Process(action);
        if (e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released
            && e.MiddleButton == MouseButtonState.Released)
            ReleaseMouseCapture();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        UserInputProcessor.Process(new MouseMove(PixelOf(e)));
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var pixel = PixelOf(e);
        UserInputProcessor.Process(e.Delta > 0 ? new MouseWheelUp(pixel) : new MouseWheelDown(pixel));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        UserInputProcessor.Process(new ScottPlot.Interactivity.UserActions.KeyDown(KeyOf(e.Key)));
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        UserInputProcessor.Process(new ScottPlot.Interactivity.UserActions.KeyUp(KeyOf(e.Key)));
    }

    private static ScottPlot.Interactivity.Key KeyOf(System.Windows.Input.Key key) => key switch
    {
        System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl => StandardKeys.Control,
        System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift => StandardKeys.Shift,
        System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt => StandardKeys.Alt,
        System.Windows.Input.Key.Up => StandardKeys.Up,
        System.Windows.Input.Key.Down => StandardKeys.Down,
        System.Windows.Input.Key.Left => StandardKeys.Left,
        System.Windows.Input.Key.Right => StandardKeys.Right,
        _ => StandardKeys.Unknown,
    };
}
