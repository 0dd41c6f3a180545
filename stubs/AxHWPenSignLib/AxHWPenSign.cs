// Stand-in for the handwriting pad's control (a device): the mouse draws the strokes on the
// control, and HWGetBase64Stream returns them as a PNG in base64 ("" before any stroke).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace AxHWPenSignLib
{
    public class AxHWPenSign : Control, ISupportInitialize
    {
        private readonly List<List<Point>> _strokes = new List<List<Point>>();
        private Color _penColor = Color.Black;
        private int _frameWidth;
        private Color _frameColor = Color.Black;
        private bool _initialized;

        public AxHWPenSign()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        /// <summary>
        /// OcxState is only stored in this stub and never used, unlike a Windows Forms AxHost,
        /// where state set before EndInit is loaded into the ActiveX control when the control is
        /// created.
        /// </summary>
        public AxHost.State OcxState { get; set; }

        public void BeginInit() { }

        public void EndInit() { }

        /// <summary>0 when the pad is ready</summary>
        public int HWInitialize()
        {
            _initialized = true;
            return 0;
        }

        public int HWFinalize()
        {
            _initialized = false;
            return 0;
        }

        /// <summary>Colours come as COLORREF (0x00BBGGRR).</summary>
        private static Color FromColorRef(uint value) => Color.FromArgb((int)(value & 0xFF), (int)((value >> 8) & 0xFF), (int)((value >> 16) & 0xFF));

        public int HWSetBkColor(uint color)
        {
            BackColor = FromColorRef(color);
            return 0;
        }

        public int HWSetPenColor(uint color)
        {
            _penColor = FromColorRef(color);
            return 0;
        }

        public int HWSetCtlFrame(int width, uint color)
        {
            _frameWidth = width;
            _frameColor = FromColorRef(color);
            Invalidate();
            return 0;
        }

        public int HWClearPenSign()
        {
            _strokes.Clear();
            Invalidate();
            return 0;
        }

        /// <summary>The strokes on a transparent ground, as PNG in base64.</summary>
        public string HWGetBase64Stream(int type)
        {
            if (_strokes.Count == 0) return string.Empty;
            using (var bitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.Transparent);
                    DrawStrokes(g);
                }
                bitmap.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        private void DrawStrokes(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(_penColor, 3) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                foreach (var stroke in _strokes)
                    if (stroke.Count > 1) g.DrawLines(pen, stroke.ToArray());
                    else g.FillEllipse(new SolidBrush(_penColor), stroke[0].X - 1.5f, stroke[0].Y - 1.5f, 3, 3);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!_initialized || e.Button != MouseButtons.Left) return;
            _strokes.Add(new List<Point> { e.Location });
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_initialized || e.Button != MouseButtons.Left || _strokes.Count == 0) return;
            _strokes[_strokes.Count - 1].Add(e.Location);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawStrokes(e.Graphics);
            if (_frameWidth > 0)
                using (var pen = new Pen(_frameColor, _frameWidth))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
