/*
 * A WPF element that paints a stack of movable layers (sensor text readouts and images) into one
 * DrawingVisual and lets the user select and drag them. On every rendering frame, AnimateLoop
 * eases each InfoItem's shown value, width, position, opacity and slide offset toward its targets,
 * then Redraw paints all layers in list order, so later layers appear on top. A mouse press
 * hit-tests from the top, moves the hit layer to the end of Layers and reports it through
 * hookSetting. Dragging moves that layer, and releasing after a drag writes the InfoItem layout as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public class MultiVisualHostLCDP6 : FrameworkElement
{
    #region HookSetting

    /// <summary>
    /// Invoked with the selected layer on press and on each drag step, and with null when a press
    /// hits nothing.
    /// </summary>
    public delegate void HookSetting(LayerItem no);
    public HookSetting hookSetting;
    #endregion

    #region DrawingVisual

    /// <summary>
    /// The only visual child. GetVisualChild returns it for any index because the count is fixed at
    /// 1.
    /// </summary>
    private DrawingVisual _visual = new DrawingVisual();
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _visual;
    #endregion

    #region Layers

    /// <summary>
    /// List order is paint order (first is bottom) and the reverse of hit-test order.
    /// </summary>
    public List<LayerItem> Layers { get; private set; } = new List<LayerItem>();

    public abstract class LayerItem
    {
        public bool IsSelected { get; set; }
        public abstract bool HitTest(Point p);
        public abstract void Draw(DrawingContext dc, VisualHostContext ctx);
        public abstract void Move(Vector delta);
    }

    public class VisualHostContext
    {
        /// <summary>
        /// Holds PixelsPerDip, refreshed at the start of each frame; stays 1 until the first frame
        /// runs.
        /// </summary>
        public double DpiScale { get; set; } = 1;
    }

    #endregion

    /// <summary>
    /// Both build a new filtered list on each call, so adding to or removing from the result does
    /// not change Layers.
    /// </summary>
    public List<InfoItem> Infors { get { return Layers.OfType<InfoItem>().ToList(); } }
    public List<VisualImageItem> Images { get { return Layers.OfType<VisualImageItem>().ToList(); } }

    #region Animation

    private DateTime startTime = DateTime.Now;
    private VisualHostContext _ctx = new VisualHostContext();

    public MultiVisualHostLCDP6()
    {
        AddVisualChild(_visual);
        // CompositionTarget.Rendering fires once per rendered frame, so AnimateLoop and a full
        // Redraw run continuously until StopAnimateLoop unsubscribes.
        CompositionTarget.Rendering += AnimateLoop;
        Focusable = true;
    }

    public void AnimateLoop(object sender, EventArgs e)
    {
        _ctx.DpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        foreach (var item in Layers.OfType<InfoItem>())
        {
            // Each frame closes 20% of the remaining gap. From 0 toward 50 the shown value goes
            // 10, 18, 24.4, and so on, approaching the target without a fixed end frame.
            item.DisplayData = Lerp(item.DisplayData, item.Data, 0.2);
            // The width of the currently shown text is measured at the live DPI, so
            // DisplayDataWidth can ease toward it; Draw places the unit from that eased width.
            var fmt = MeasureText(item.DisplayData.ToString("0.#"), item.Font, item.DataSize, item.color, _ctx.DpiScale);
            item.DisplayDataWidth = Lerp(item.DisplayDataWidth, fmt.Width, 0.25);
            item.DisplayX = Lerp(item.DisplayX, item.X, 0.18);
            item.DisplayY = Lerp(item.DisplayY, item.Y, 0.18);
            // New items start at opacity 0 and offset 50, so they fade in while sliding left into
            // place.
            item.Opacity = Lerp(item.Opacity, 1.0, 0.1);
            item.SlideOffset = Lerp(item.SlideOffset, 0, 0.1);
        }

        Redraw();
    }

    public void StopAnimateLoop()
    {
        CompositionTarget.Rendering -= AnimateLoop;
    }

    /// <summary>
    /// Linear interpolation: t is the fraction of the distance from a to b. Example: a=0, b=50,
    /// t=0.2 gives 10.
    /// </summary>
    double Lerp(double a, double b, double t) => a + (b - a) * t;
    #endregion

    #region MeasureText

    FormattedText MeasureText(string text, string font, double size, Brush Color, double dpi)
        => new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(font), size, Color, dpi);
    #endregion

    #region Redraw

    public void Redraw()
    {
        // RenderOpen discards the visual's previous content, so every call repaints all layers
        // from scratch.
        using (var dc = _visual.RenderOpen())
        {
            // A transparent fill still counts for WPF hit testing, so presses on empty areas reach
            // this element. Math.Max keeps the rectangle at least 1×1 before layout gives a real
            // size.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0,
                Math.Max(1, ActualWidth), Math.Max(1, ActualHeight)));

            foreach (var layer in Layers)
                layer.Draw(dc, _ctx);
        }
    }
    #endregion

    #region
    private bool _isDragging;
    private Point _dragStart;
    private LayerItem _draggingLayer;
    #endregion

    #region Mouse Control

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var p = e.GetPosition(this);

        // Walks from the end so the topmost layer wins when layers overlap.
        for (int i = Layers.Count - 1; i >= 0; i--)
        {
            var layer = Layers[i];
            if (layer.HitTest(p))
            {
                foreach (var l in Layers) l.IsSelected = false;
                layer.IsSelected = true; 
                // Moving the layer to the end makes it paint last and be hit-tested first from
                // then on.
                Layers.RemoveAt(i);        
                Layers.Add(layer);       

                // The press point seeds the incremental deltas computed in OnMouseMove.
                _dragStart = p;
                _draggingLayer = layer;
                _isDragging = true;

                Redraw();
                if (hookSetting != null) { hookSetting.Invoke(layer); }
                return;
            }
        }
        // A press that hits no layer clears the selection and any drag, and tells the hook nothing
        // is selected.
        foreach (var l in Layers) l.IsSelected = false;
        _draggingLayer = null;
        _isDragging = false;
        if (hookSetting != null) { hookSetting.Invoke(null); }
        Redraw();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Moves only while a drag started on a layer and the left button is still held.
        if (_isDragging && _draggingLayer != null && e.LeftButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(this);
            // _dragStart is advanced every time, so Move receives only the step since the last
            // event. Example: from (100,100) to (105,98) the delta is (5,−2).
            var delta = p - _dragStart;
            _dragStart = p;
            _draggingLayer.Move(delta);
            if (hookSetting != null) { hookSetting.Invoke(_draggingLayer); }
            Redraw();
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // A save happens after any press that hit a layer, even if the mouse never moved.
        if (_isDragging)
        {
            _isDragging = false;
            SaveCurrentLayout();
        }
        _draggingLayer = null;
    }
    #endregion

    #region Image
    /// <summary>
    /// An image drawn into Area and moved by shifting that rectangle; Area also serves as its hit
    /// region.
    /// </summary>
    public class VisualImageItem : LayerItem
    {
        public string Path { get; set; } = string.Empty;
        public Rect Area { get; set; }
        [NonSerialized]
        private BitmapImage _cachedBmp;

        public override bool HitTest(Point p) => Area.Contains(p);

        public override void Move(Vector delta)
        {
            Area = new Rect(Area.X + delta.X, Area.Y + delta.Y, Area.Width, Area.Height);
        }
        #region Draw

        public override void Draw(DrawingContext dc, VisualHostContext ctx)
        {
            if (!string.IsNullOrEmpty(Path))
            {
                // Any exception while loading or drawing, such as a missing file or bad path, is
                // caught and dropped, so the layer simply draws nothing that frame.
                try
                {
                    // The bitmap is rebuilt only when Path differs from the cached UriSource text.
                    // OnLoad decodes the whole image during EndInit, and Freeze makes it immutable
                    // for reuse.
                    if (_cachedBmp == null || _cachedBmp.UriSource == null || _cachedBmp.UriSource.OriginalString != Path)
                    {
                        _cachedBmp = new BitmapImage();
                        _cachedBmp.BeginInit();
                        _cachedBmp.UriSource = new Uri(Path, UriKind.RelativeOrAbsolute);
                        _cachedBmp.CacheOption = BitmapCacheOption.OnLoad;
                        _cachedBmp.EndInit();
                        _cachedBmp.Freeze();
                    }
                    dc.DrawImage(_cachedBmp, Area);

                    // The selection frame is a 5-pixel gray border with a 3-pixel gradient border
                    // drawn over the same rectangle.
                    if (IsSelected)
                    {
                        Pen pen = new Pen(new SolidColorBrush(Color.FromRgb(88, 88, 88)), 5);
                        pen.Freeze();
                        dc.DrawRectangle(null, pen, Area);
                        LinearGradientBrush goldGlowBrush = new LinearGradientBrush
                        {
                            StartPoint = new Point(0, 0),
                            EndPoint = new Point(1, 1),
                            GradientStops =
                            new GradientStopCollection
                            {
                                new GradientStop(Color.FromRgb(255, 215, 0), 0.0),   // Gold
                                new GradientStop(Color.FromRgb(255, 188, 0), 0.2),   // Light Gold
                                new GradientStop(Color.FromRgb(100, 100, 255),1.0)
                            }
                        };
                        goldGlowBrush.Freeze();
                        pen = new Pen(goldGlowBrush, 3);
                        pen.Freeze();
                        dc.DrawRectangle(null, pen, Area);
                    }
                }
                catch { }
            }
        }
        #endregion
    }
    #endregion

    #region INfo
    /// <summary>
    /// A three-line readout around a point: the label sits above it, the value starts at it, and
    /// the unit sits right of the value with its bottom aligned to the value's bottom.
    /// </summary>
    public class InfoItem : LayerItem
    {
        public int Device { get; set; }
        public int Sensor { get; set; }
        public string DeviceName { get; set; }
        public string SensorName { get; set; }
        public int DeviceId { get; set; }
        public string Text { get; set; } = string.Empty;
        public Rect Area { get; set; }
        public double ConH { get; set; }
        public double ConW { get; set; }
        /// <summary>
        /// Data is the target value; DisplayData is the eased value actually shown and measured.
        /// </summary>
        public double Data { get; set; } = 0;
        public string Unit { get; set; } = string.Empty;
        public double DisplayData = 0;
        public double DisplayDataWidth = 0;
        public DateTime LastUpdate;

        public double NameSize { get; set; } = 14;
        public double DataSize { get; set; } = 14;
        public double UnitSize { get; set; } = 12;
        public string Font { get; set; } = "Poppins Medium";
        /// <summary>
        /// The default is mostly transparent (alpha 60); AddInfo replaces it with the ARGB it is
        /// given.
        /// </summary>
        public Brush color { get; set; } = new SolidColorBrush(Color.FromArgb(60, 0, 170, 255));
        public double X { get; set; } = 0;
        public double Y { get; set; } = 0;
        public double DisplayX { get; set; }
        public double DisplayY { get; set; }
        public TextAlignment Align{ get; set; } = TextAlignment.Center;
        public double HitPadding { get; set; } = 6;
        /// <summary>
        /// Opacity 0 and SlideOffset 50 are the starting state that AnimateLoop eases to 1 and 0.
        /// PopScale is the scale applied about the anchor in Draw, where 1.0 means no scaling.
        /// </summary>
        public double Opacity = 0;
        public double PopScale = 1.0;
        public double SlideOffset = 50;

        /// <summary>
        /// Builds a box centered on cx at DPI 1.0. It does not depend on Align or on the DpiScale
        /// that Draw uses, and it is sized from the widest line and the name plus data heights,
        /// with HitPadding on every side.
        /// </summary>
        public override bool HitTest(Point p)
        {
            double cx = DisplayX + SlideOffset;
            double cy = DisplayY;

            var nameFmt = MeasureText(Text, Font, NameSize, color, 1.0);
            var dataFmt = MeasureText(DisplayData.ToString("0.#"), Font, DataSize, color, 1.0);
            var unitFmt = MeasureText(Unit, Font, UnitSize, color, 1.0);

            // Compute full bounding rect of all three lines
            double textWidth = Math.Max(nameFmt.Width, dataFmt.Width + unitFmt.Width);
            double textHeight = nameFmt.Height + dataFmt.Height;

            // Example: name width 80, data 40, unit 20 give textWidth max(80, 60) = 80; with
            // cx=200 and padding 6, the box spans x 154 to 246.
            double xStart = cx - textWidth / 2 - HitPadding;
            double yStart = cy - nameFmt.Height - HitPadding;
            double xEnd = xStart + textWidth + HitPadding * 2;
            double yEnd = yStart + textHeight + HitPadding * 2;

            Rect textArea = new Rect(xStart, yStart, (xEnd - xStart), (yEnd - yStart));

            return textArea.Contains(p);
        }

        /// <summary>
        /// Targets and shown positions shift together, so the item tracks the mouse without easing
        /// lag. Area moves too, although drawing and hit testing use X and Y.
        /// </summary>
        public override void Move(Vector delta)
        {
            X += delta.X;
            Y += delta.Y;
            DisplayX += delta.X;
            DisplayY += delta.Y;
            Area = new Rect(Area.X + delta.X, Area.Y + delta.Y, Area.Width, Area.Height);
        }

        #region Draw
        public override void Draw(DrawingContext dc, VisualHostContext ctx)
        {
            // The slide offset shifts the whole readout right until it eases to 0.
            double cx = DisplayX + SlideOffset;
            double cy = DisplayY;

            var nameFmt = MeasureText(Text, Font, NameSize, color, ctx.DpiScale);
            var dataFmt = MeasureText(DisplayData.ToString("0.#"), Font, DataSize, color, ctx.DpiScale);
            var unitFmt = MeasureText(Unit, Font, UnitSize, color, ctx.DpiScale);

            double xName = cx - nameFmt.Width / 2;
            double yName = cy - nameFmt.Height;

            double xData = cx - dataFmt.Width / 2;
            double yData = cy;

            // The unit follows the eased width rather than the measured one, so it glides when the
            // number's width changes. Example: xData 100, DisplayDataWidth 30 gives xUnit 135.
            double xUnit = xData + DisplayDataWidth + 5;
            // Bottom-aligns the unit with the value. Example: value height 30 and unit height 16
            // put the unit 14 below cy.
            double yUnit = cy + (dataFmt.Height - unitFmt.Height);

            if (Align == TextAlignment.Left)
            {
                xName = cx;
                xData = cx;
                xUnit= cx + DisplayDataWidth + 5;
            }
            else if (Align == TextAlignment.Right)
            {
                // Right alignment ends the name and value at cx and uses the measured width, so
                // the unit sits past cx.
                xName = cx - nameFmt.Width;
                xData = cx - dataFmt.Width;
                xUnit = xData + dataFmt.Width + 5;
            }

            // The scale and opacity pushes are undone by the two Pops at the end, in reverse
            // order; any extra Push needs its own matching Pop.
            dc.PushTransform(new ScaleTransform(PopScale, PopScale, cx, cy));
            dc.PushOpacity(this.Opacity);

            dc.DrawText(nameFmt, new Point(xName, yName));
            dc.DrawText(dataFmt, new Point(xData, yData));
            dc.DrawText(unitFmt, new Point(xUnit, yUnit));
            // This rectangle comes from the positions actually drawn and is used only for the
            // selection border, not for HitTest.
            double minX = Math.Min(xName, Math.Min(xData, xUnit));
            double maxX = Math.Max(xName + nameFmt.Width,
                          Math.Max(xData + dataFmt.Width, xUnit + unitFmt.Width));

            double minY = yName;
            double maxY = Math.Max(yName + nameFmt.Height, yData + dataFmt.Height);

            double pad = HitPadding;
            Rect hitArea = new Rect(minX - pad, minY - pad,
                                    (maxX - minX) + pad * 2,
                                    (maxY - minY) + pad * 2);
            if (IsSelected)
            {
                Pen pen = new Pen(new SolidColorBrush(Color.FromRgb(88, 88, 88)), 5);
                pen.Freeze();
                dc.DrawRectangle(null, pen, hitArea);
            }

            dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// InfoItem has its own copy because a nested class cannot call the outer instance's
        /// MeasureText.
        /// </summary>
        private FormattedText MeasureText(string text, string font, double size, Brush color, double dpi)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(font), size, color, dpi);
        }
        #endregion
    }
    #endregion

    #region Infor Item

    /// <summary>
    /// Adds seven fixed readouts without reading the saved file or clearing Layers, so a second
    /// call adds seven more.
    /// </summary>
    public void LoadLayout()
    {
        AddInfo(324.7, 282.4, 40, 100, 22, "Poppins Medium", 255, 90, 255, 90, text: "Intel Core i5 13500", Data: 5.7, unit: "%", Device: 4, DeviceId: 1, Sensor: 32);
        AddInfo(1120.3, 353.5, 42, 140, 22, "Poppins Medium", 255, 255, 255, 255, text: "NVIDIA GeForce GTX 650", Data: 7.1, unit: "%", Device: 20, DeviceId: 1, Sensor: 32);
        AddInfo(215.9, 702.4, 40, 36, 24, "Poppins Medium", 255, 90, 255, 90, text: "CPU", Data: 52.2, unit: "°C", Device: 4, DeviceId: 1, Sensor: 2);
        AddInfo(471.5, 902.3, 40, 36, 24, "Poppins Medium", 255, 255, 255, 255, text: "GPU", Data: 50.1, unit: "°C", Device: 20, DeviceId: 1, Sensor: 2);
        AddInfo(1975.9, 193.5, 40, 36, 24, "Poppins Medium", 255, 100, 100, 200, text: "Cpu Fan", Data: 1476, unit: "RPM", Device: 400, DeviceId: 1, Sensor: 4);
        AddInfo(1975.9, 517.9, 40, 36, 24, "Poppins Medium", 255, 200, 100, 100, text: "Gpu Fan", Data: 1576, unit: "RPM", Device: 20, DeviceId: 2, Sensor: 4);
        AddInfo(1973.6, 846.8, 40, 36, 24, "Poppins Medium", 255, 100, 200, 100, text: "MB", Data: 51.1, unit: "°C", Device: 400, DeviceId: 1, Sensor: 2);
    }

    /// <summary>
    /// Builds the brush from the ARGB bytes and gives Area a 1×1 size at (x, y). DisplayX and
    /// DisplayY start at 0, so a new item eases in from the origin toward (x, y).
    /// </summary>
    public InfoItem AddInfo(double x = 10, double y = 10, double nameSize = 14, double dataSize = 14, double unitSize = 12, string Font = "Poppins Medium", byte a = 255, byte r = 255, byte g = 255, byte b = 255
  , string text = "", double Data = 0, string unit = "", int Device = 4, int DeviceId = 1, int Sensor = 2)
    {
        Brush color = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        var info = new InfoItem
        {
            X = x, Y = y,
            NameSize = nameSize, DataSize = dataSize, UnitSize = unitSize,
            Font = Font,
            color = color,
            Text = text,
            Data = Data,
            Unit = unit,
            Device = Device, DeviceId = DeviceId, Sensor = Sensor,
            LastUpdate = DateTime.Now,

            Area = new Rect(x, y, 1, 1)
        };
        Layers.Add(info);
        Redraw();
        return info;
    }
    #endregion

    #region Save
    /// <summary>
    /// A relative path, so File.WriteAllText resolves it against the process's current directory.
    /// </summary>
    string filepath = "p6layout_1.ini";
    public string @file = "p6layout_1.ini";
    public void SaveCurrentLayout()
    {
        // Any exception from building, serializing or writing the layout is caught and discarded.
        try
        {
            // Only InfoItems are saved, with their target X and Y as Position; Path and Area stay
            // unset in each record.
            var model = new List<PersistModel>();
            foreach (var layer in Layers)
            {
                if (layer is InfoItem info)
                    model.Add(new PersistModel
                    {
                        Type = "info",
                        Device = info.Device,
                        Sensor = info.Sensor,
                        DeviceName = info.DeviceName,
                        DeviceId = info.DeviceId,
                        Text = info.Text,
                        Position = new Point(info.X, info.Y)
                    });

                // avoid storing Images...
            }

            var options = new JsonSerializerOptions { WriteIndented = true };

            // Overwrites the whole file with an indented JSON array on each save.
            File.WriteAllText(filepath, JsonSerializer.Serialize(model, options));
        }
        catch (Exception ex) { }
    }

    /// <summary>
    /// One JSON record per saved layer. SaveCurrentLayout fills only the "info" fields, and the
    /// rest keep their defaults.
    /// </summary>
    public class PersistModel 
    { 
        public string Type { get; set; } 
        public string Path { get; set; } 
        public Rect Area { get; set; } 
        public int Device { get; set; } 
        public int Sensor { get; set; } 
        public string DeviceName { get; set; } 
        public int DeviceId { get; set; } 
        public string Text { get; set; } 
        public Point Position { get; set; } 
    }
    #endregion
}
