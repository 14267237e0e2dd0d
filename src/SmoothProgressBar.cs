/*
 * A custom-drawn progress bar that shows either a determinate fill from Value (0–100) or, when
 * Marquee is on, a band sweeping across. A timer advances a shared offset and invalidates the
 * control, and OnPaint maps that offset to the band's position. Each paint fills a rounded track,
 * draws the fill or band, then outlines the track last so the border sits on top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GardeVel.Silhouette2027CN.Installer
{
    internal sealed class SmoothProgressBar : Control
    {
        private int _value;
        private int _offset;
        private bool _marquee;
        /// <summary>
        /// Owned by the control and released in Dispose.
        /// </summary>
        private readonly Timer _timer = new Timer();

        public SmoothProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 14;
            BackColor = Color.FromArgb(244, 248, 252);
            // Roughly 60 ticks per second; each tick moves the offset 7 pixels, wrapping at Width
            // + 160.
            _timer.Interval = 16;
            _timer.Tick += delegate {
                _offset = (_offset + 7) % Math.Max(Width + 160, 1);
                Invalidate();
            };
        }

        public int Value
        {
            get { return _value; }
            // Clamped, so 130 becomes 100 and -5 becomes 0.
            set { _value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        public bool Marquee
        {
            get { return _marquee; }
            set
            {
                _marquee = value;
                // Stopping resets the offset so the next marquee run starts from the left.
                if (_marquee) _timer.Start(); else { _timer.Stop(); _offset = 0; }
                Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var track = new Rectangle(0, 1, Math.Max(Width - 1, 1), Math.Max(Height - 3, 1));
            var radius = Math.Max(4, track.Height);
            using (var path = RoundedRect(track, radius))
            using (var board = new SolidBrush(Color.FromArgb(225, 236, 246)))
            {
                e.Graphics.FillPath(board, path);
            }

            if (_marquee)
            {
                var bandWidth = Math.Max(Width / 3, 150);
                var travel = Width + bandWidth;
                // The offset cycles over Width + 160, but the band must travel Width + bandWidth,
                // so the offset is scaled to that distance; subtracting bandWidth starts the band
                // fully off the left edge. Example: Width 300 gives bandWidth 150, cycle 460 and
                // travel 450, so offset 230 puts left at 225 − 150 = 75.
                var left = (int)Math.Round((double)_offset / Math.Max(Width + 160, 1) * travel) - bandWidth;
                var highlight = new Rectangle(left, track.Top, bandWidth, track.Height);
                DrawFill(e.Graphics, highlight, radius);
            }
            else if (_value > 0)
            {
                // An 8-pixel minimum keeps even 1% visible and wide enough for the rounded ends;
                // for example, Width 201 at 50% gives 100 pixels.
                var target = Math.Max(8, (int)Math.Round((Width - 1) * (_value / 100.0)));
                var fill = new Rectangle(track.Left, track.Top, Math.Min(target, track.Width), track.Height);
                DrawFill(e.Graphics, fill, radius);
            }

            using (var path = RoundedRect(track, radius))
            using (var pen = new Pen(Color.FromArgb(185, 213, 233)))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }

        private static void DrawFill(Graphics graphics, Rectangle fill, int radius)
        {
            if (fill.Width <= 0 || fill.Height <= 0) return;
            using (var path = RoundedRect(fill, radius))
            using (var brush = new LinearGradientBrush(fill, Color.FromArgb(36, 181, 224), Color.FromArgb(30, 137, 214), LinearGradientMode.Horizontal))
            {
                graphics.FillPath(brush, path);
            }
        }

        private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            // The diameter is capped by the smaller side so the corner arcs fit inside small
            // rectangles, with a floor of 2 so the arc rectangle is never empty.
            var diameter = Math.Max(2, Math.Min(radius, Math.Min(bounds.Width, bounds.Height)));
            var path = new GraphicsPath();
            var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
