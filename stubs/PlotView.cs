// Stand-in for OxyPlot.WindowsForms' PlotView, which no registry serves here: a WinForms control
// that hands all plot work (model, axes, annotations, series, mouse handling) on to OxyPlot.Core
// and paints through a small System.Drawing render context. No tracker, no zoom rectangle.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OxyPlot.WindowsForms
{
    public class PlotView : Control, IPlotView
    {
        private PlotModel model;
        private readonly PlotController controller = new PlotController();
        private bool rendered;
        private bool invalidated;
        private bool updateData;

        public PlotView()
        {
            DoubleBuffered = true;
        }

        public PlotModel Model
        {
            get { return model; }
            set
            {
                // Unlike OxyPlot's PlotView, the model set before is not detached from this view,
                // and null is not accepted: the AttachPlotView call throws on it, and so would the
                // lock in InvalidatePlot.
                model = value;
                ((IPlotModel)model).AttachPlotView(this);
                InvalidatePlot(true);
            }
        }

        public PlotModel ActualModel { get { return model; } }
        Model IView.ActualModel { get { return model; } }
        public IController ActualController { get { return controller; } }
        public OxyRect ClientArea { get { return new OxyRect(0, 0, ClientSize.Width, ClientSize.Height); } }

        /// <summary>
        /// Marks the model for an update before it is next drawn, and repaints on the UI thread.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            lock (model.SyncRoot)
            {
                invalidated = true;
                this.updateData |= updateData;
            }
            if (IsHandleCreated)
                BeginInvoke(new MethodInvoker(Invalidate));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Render(e.Graphics);
        }

        private void Render(Graphics graphics)
        {
            lock (model.SyncRoot)
            {
                UpdateModel();
                ((IPlotModel)model).Render(new GraphicsRenderContext(graphics), ClientArea);
            }
            rendered = true;
        }

        private void UpdateModel()
        {
            lock (model.SyncRoot)
            {
                if (invalidated)
                    ((IPlotModel)model).Update(updateData);
                invalidated = updateData = false;
            }
        }

        /// <summary>
        /// The axes map screen points to data only once the model has been updated and rendered into
        /// a rectangle, so a model not yet painted is rendered off screen before mouse input.
        /// </summary>
        private ScreenPoint Prepare(MouseEventArgs e)
        {
            UpdateModel();
            if (!rendered)
                using (Bitmap bitmap = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height)))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    Render(graphics);
            return e == null ? new ScreenPoint() : new ScreenPoint(e.X, e.Y);
        }

        private static OxyMouseButton Button(MouseButtons button)
        {
            return button == MouseButtons.Left ? OxyMouseButton.Left : button == MouseButtons.Right ? OxyMouseButton.Right
                : button == MouseButtons.Middle ? OxyMouseButton.Middle : OxyMouseButton.None;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            controller.HandleMouseDown(this, new OxyMouseDownEventArgs { ChangedButton = Button(e.Button), ClickCount = e.Clicks, Position = Prepare(e) });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            controller.HandleMouseMove(this, new OxyMouseEventArgs { Position = Prepare(e) });
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            controller.HandleMouseUp(this, new OxyMouseEventArgs { Position = Prepare(e) });
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            controller.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = Prepare(e) });
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            controller.HandleMouseEnter(this, new OxyMouseEventArgs { Position = Prepare(null) });
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            controller.HandleMouseLeave(this, new OxyMouseEventArgs { Position = Prepare(null) });
        }

        /// <summary>
        /// The cursor stays as it is here, while OxyPlot's PlotView sets the control's Cursor to
        /// match the cursor type.
        /// </summary>
        public void SetCursorType(CursorType cursorType)
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideTracker()
        {
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }
    }

    /// <summary>
    /// Draws OxyPlot's lines, polygons, text and images with System.Drawing.
    /// </summary>
    internal class GraphicsRenderContext : RenderContextBase
    {
        private readonly Graphics graphics;
        private readonly Stack<GraphicsState> clips = new Stack<GraphicsState>();
        private static OxyImage lastImage;
        private static Bitmap lastBitmap;

        public GraphicsRenderContext(Graphics graphics)
        {
            this.graphics = graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
        }

        public override int ClipCount { get { return clips.Count; } }

        private static Color ToColor(OxyColor c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private static PointF[] ToPoints(IList<ScreenPoint> points)
        {
            return points.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();
        }

        private static Pen ToPen(OxyColor stroke, double thickness, double[] dashArray)
        {
            Pen pen = new Pen(ToColor(stroke), (float)thickness);
            if (dashArray != null && dashArray.Length > 0)
                pen.DashPattern = dashArray.Select(d => (float)Math.Max(d, 0.1)).ToArray();
            return pen;
        }

        /// <summary>
        /// The line join argument is ignored here, while OxyPlot's GraphicsRenderContext sets the
        /// pen's LineJoin from it.
        /// </summary>
        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points.Count < 2 || !stroke.IsVisible() || thickness <= 0)
                return;
            using (Pen pen = ToPen(stroke, thickness, dashArray))
                graphics.DrawLines(pen, ToPoints(points));
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points.Count < 2)
                return;
            PointF[] pts = ToPoints(points);
            if (fill.IsVisible())
                using (Brush brush = new SolidBrush(ToColor(fill)))
                    graphics.FillPolygon(brush, pts);
            if (stroke.IsVisible() && thickness > 0)
                using (Pen pen = ToPen(stroke, thickness, dashArray))
                    graphics.DrawPolygon(pen, pts);
        }

        private static Font ToFont(string fontFamily, double fontSize, double fontWeight)
        {
            return new Font(fontFamily ?? "Segoe UI", (float)(fontSize > 0 ? fontSize : 12), fontWeight >= 700 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotate, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text) || !fill.IsVisible())
                return;
            using (Font font = ToFont(fontFamily, fontSize, fontWeight))
            using (Brush brush = new SolidBrush(ToColor(fill)))
            {
                SizeF size = graphics.MeasureString(text, font);
                float dx = halign == HorizontalAlignment.Center ? -size.Width / 2 : halign == HorizontalAlignment.Right ? -size.Width : 0;
                float dy = valign == VerticalAlignment.Middle ? -size.Height / 2 : valign == VerticalAlignment.Bottom ? -size.Height : 0;
                GraphicsState state = graphics.Save();
                graphics.TranslateTransform((float)p.X, (float)p.Y);
                graphics.RotateTransform((float)rotate);
                graphics.DrawString(text, font, brush, dx, dy);
                graphics.Restore(state);
            }
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
                return OxySize.Empty;
            using (Font font = ToFont(fontFamily, fontSize, fontWeight))
            {
                SizeF size = graphics.MeasureString(text, font);
                return new OxySize(size.Width, size.Height);
            }
        }

        /// <summary>
        /// The opacity argument is ignored, so images always draw fully opaque, while OxyPlot's
        /// GraphicsRenderContext blends them through an ImageAttributes colour matrix.
        /// </summary>
        public override void DrawImage(OxyImage source, double srcX, double srcY, double srcWidth, double srcHeight, double destX, double destY, double destWidth, double destHeight, double opacity, bool interpolate)
        {
            // A frame is drawn many times over (each repaint), so its decoded bitmap is kept.
            if (source != lastImage)
            {
                if (lastBitmap != null)
                    lastBitmap.Dispose();
                lastBitmap = new Bitmap(new MemoryStream(source.GetData()));
                lastImage = source;
            }
            graphics.InterpolationMode = interpolate ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(lastBitmap, new RectangleF((float)destX, (float)destY, (float)destWidth, (float)destHeight),
                new RectangleF((float)srcX, (float)srcY, (float)srcWidth, (float)srcHeight), GraphicsUnit.Pixel);
        }

        public override void PushClip(OxyRect clippingRectangle)
        {
            clips.Push(graphics.Save());
            graphics.SetClip(new RectangleF((float)clippingRectangle.Left, (float)clippingRectangle.Top, (float)clippingRectangle.Width, (float)clippingRectangle.Height), CombineMode.Intersect);
        }

        public override void PopClip()
        {
            graphics.Restore(clips.Pop());
        }
    }
}
