/*
 * A seek bar and a volume slider drawn on FlatControl. SeekBar maps between time and x across a
 * padded track and shows progress, an optional in/out range and marker flags. It raises Seek with
 * final false while the left button drags and true on release, and shows a tooltip from the
 * HoverText delegate. SetState takes the current time and duration, but during a drag it keeps the
 * pointer's time, so the thumb does not jump back. VolumeSlider maps x to a whole value from 0 to
 * 200 and reports only the user's changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace FenviVio
{
    // ===================== Seek bar: progress, in/out range and marker cues ====================
    internal sealed class SeekBar : FlatControl
    {
        private double _time, _duration;
        /// <summary>
        /// NaN means there is no mark on that side; see SetMarks.
        /// </summary>
        private double _in = double.NaN, _out = double.NaN;
        /// <summary>
        /// Cue times in seconds, in the order given; CueAt returns an index into this array.
        /// </summary>
        private double[] _cues = new double[0];
        private readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// The text currently shown, so the tooltip is shown again only when the text changes, not
        /// on every move.
        /// </summary>
        private string _tipText;

        /// <summary>(time, final): final is false while dragging and true on release.</summary>
        public event Action<double, bool> Seek;
        /// <summary>Tooltip for the time under the pointer.</summary>
        public Func<double, string> HoverText;
        /// <summary>Last x of the pointer over the bar.</summary>
        public int HoverX { get; private set; }
        public bool Dragging { get; private set; }

        public SeekBar()
        {
            Height = Ui.S(22);
            Cursor = Cursors.Hand;
        }

        private float Pad { get { return Ui.S(8f); } }
        /// <summary>
        /// Maps a time to x between the two pads; with no duration every time maps to the left pad.
        /// With a width of 216, a pad of 8 and a duration of 100, t = 50 gives 8 + 0.5 × 200 = 108.
        /// </summary>
        private float XOf(double t) { return Pad + (float)(_duration > 0 ? t / _duration : 0) * (Width - 2 * Pad); }
        private double TimeAt(int x)
        {
            if (_duration <= 0) return 0;
            // The inverse of XOf, clamped so that a pointer left of the track gives 0 and one
            // right of it gives the full duration.
            return Math.Max(0, Math.Min(1, (x - Pad) / (Width - 2 * Pad))) * _duration;
        }

        public void SetState(double time, double duration)
        {
            // While dragging the bar shows the pointer's time, not the one mpv reports back.
            if (!Dragging) _time = time;
            // The duration is updated even during a drag, so the dragged time is kept while its
            // position rescales if the length changes.
            _duration = duration;
            Invalidate();
        }

        /// <summary>Seconds; NaN for no mark.</summary>
        public void SetMarks(double inSeconds, double outSeconds)
        {
            _in = inSeconds; _out = outSeconds;
            Invalidate();
        }

        public void SetCues(IEnumerable<double> cues)
        {
            // Copied to an array, so later changes to the caller's sequence do not change what is
            // drawn.
            _cues = cues.ToArray();
            Invalidate();
        }

        /// <summary>Index of the cue drawn within 5 units of x, or -1.</summary>
        public int CueAt(int x)
        {
            int best = -1;
            float bestD = Ui.S(5f);
            for (int i = 0; i < _cues.Length; i++)
            {
                float d = Math.Abs(XOf(_cues[i]) - x);
                // Keeps the nearest cue within the threshold; because of <=, the later cue wins
                // when two are equally close.
                if (d <= bestD) { bestD = d; best = i; }
            }
            // With no duration every cue sits at the left pad, so no cue is reported at all.
            return _duration > 0 ? best : -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Other buttons, or an unknown length, start no drag; the base call has already
            // updated Hot and Pressed.
            if (e.Button != MouseButtons.Left || _duration <= 0) return;
            Dragging = true;
            HoverX = e.X;
            _time = TimeAt(e.X);
            Invalidate();
            // The first Seek fires on the press, so a single click seeks at once and then again,
            // as final, on release.
            Seek?.Invoke(_time, false);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            HoverX = e.X;
            if (Dragging)
            {
                _time = TimeAt(e.X);
                Invalidate();
                Seek?.Invoke(_time, false);
            }
            // The tooltip follows the time under the pointer, dragging or not, and is hidden when
            // there is no duration or no HoverText.
            string text = _duration > 0 && HoverText != null ? HoverText(TimeAt(e.X)) : null;
            if (text != _tipText)
            {
                _tipText = text;
                if (text == null) _tip.Hide(this);
                else _tip.Show(text, this, e.X, -Ui.S(26));
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a drag started in OnMouseDown ends with a final Seek; any other release does
            // nothing here.
            if (!Dragging) return;
            Dragging = false;
            HoverX = e.X;
            // The release position sets the final time, clamped by TimeAt even if the pointer has
            // left the bar.
            _time = TimeAt(e.X);
            Invalidate();
            Seek?.Invoke(_time, true);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Clearing _tipText makes the next move inside show the tooltip again, even with the
            // same text.
            _tipText = null;
            _tip.Hide(this);
            base.OnMouseLeave(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is created by this control, so it is disposed with it.
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The track thickens while it is hovered or dragged.
            float h = Hot || Dragging ? Ui.S(6f) : Ui.S(4f);
            // The track centre sits a little below the middle, which leaves room above it for the
            // cue flags.
            float cy = Height / 2f + Ui.S(2f);
            var track = new RectangleF(Pad, cy - h / 2, Width - 2 * Pad, h);
            using (GraphicsPath p = Ui.Rounded(track, h / 2)) using (var b = new SolidBrush(Theme.Line)) g.FillPath(b, p);

            // The in/out range; a missing side runs to the start or the end.
            if (_duration > 0 && (!double.IsNaN(_in) || !double.IsNaN(_out)))
            {
                // A missing in mark starts at 0 and a missing out mark ends at the duration; the
                // width is at least 1, so equal marks still show a sliver.
                float a = XOf(double.IsNaN(_in) ? 0 : _in), z = XOf(double.IsNaN(_out) ? _duration : _out);
                // An alpha of 90 out of 255 lets the track show through the range; the progress
                // fill is painted over it afterwards.
                using (var b = new SolidBrush(Color.FromArgb(90, Theme.Accent)))
                    g.FillRectangle(b, a, cy - h / 2 - Ui.S(3f), Math.Max(1, z - a), h + Ui.S(6f));
            }
            // The time is clamped to 0..duration, so a time reported past the end does not paint
            // beyond the track.
            float x = XOf(Math.Max(0, Math.Min(_time, _duration)));
            if (x > Pad)
                using (GraphicsPath p = Ui.Rounded(new RectangleF(Pad, track.Y, x - Pad, h), h / 2))
                using (var b = new SolidBrush(Theme.Accent)) g.FillPath(b, p);

            // Marker cues: small flags above the track.
            using (var b = new SolidBrush(Theme.Text))
                foreach (double c in _cues)
                {
                    float cx = XOf(c), top = track.Y - Ui.S(7f);
                    // Each flag is a downward triangle centred on the cue's x, with its tip
                    // pointing down at the track.
                    g.FillPolygon(b, new[] { new PointF(cx - Ui.S(3.5f), top), new PointF(cx + Ui.S(3.5f), top), new PointF(cx, top + Ui.S(5f)) });
                }

            // The thumb is drawn only while hovered or dragged, and only when the duration is
            // known.
            if (_duration > 0 && (Hot || Dragging))
            {
                float r = Ui.S(6f);
                using (var b = new SolidBrush(Theme.Text)) g.FillEllipse(b, x - r, cy - r, 2 * r, 2 * r);
            }
        }
    }

    // ===================== Volume slider 0–200 with a mark at 100 ====================
    internal sealed class VolumeSlider : FlatControl
    {
        /// <summary>
        /// 100 is the middle of the 0–200 range; above it the fill switches to AccentHover.
        /// </summary>
        private double _value = 100;
        /// <summary>Raised when the user moves the slider, never when Value is set in code.</summary>
        public event Action<double> ValueChanged;

        public VolumeSlider()
        {
            Size = new Size(Ui.S(110), Ui.S(28));
            Cursor = Cursors.Hand;
        }

        public double Value
        {
            get { return _value; }
            // Clamped to 0–200, with no repaint when unchanged; this setter never raises
            // ValueChanged.
            set { value = Math.Max(0, Math.Min(200, value)); if (value != _value) { _value = value; Invalidate(); } }
        }

        private float Pad { get { return Ui.S(7f); } }

        private void Drag(int x)
        {
            // Maps x onto 0–200 and rounds to a whole number: with a pad of 7 and a track 100
            // wide, x = 57 gives 0.5 × 200 = 100.
            double v = Math.Round(Math.Max(0, Math.Min(1, (x - Pad) / (Width - 2 * Pad))) * 200);
            // Moves that round to the same value cause no repaint and no event.
            if (v == _value) return;
            _value = v;
            Invalidate();
            ValueChanged?.Invoke(v);
        }

        /// <summary>
        /// Pressed is set only for the left button, so other buttons neither jump nor drag the
        /// slider.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (Pressed) Drag(e.X); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Pressed) Drag(e.X); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float w = Width - 2 * Pad, cy = Height / 2f, h = Ui.S(4f);
            using (GraphicsPath p = Ui.Rounded(new RectangleF(Pad, cy - h / 2, w, h), h / 2)) using (var b = new SolidBrush(Theme.Line)) g.FillPath(b, p);
            // The thumb's x comes from the value, so a value of 100 places it on the middle mark.
            float x = Pad + (float)(_value / 200) * w;
            if (x > Pad)
                using (GraphicsPath p = Ui.Rounded(new RectangleF(Pad, cy - h / 2, x - Pad, h), h / 2))
                using (var b = new SolidBrush(_value > 100 ? Theme.AccentHover : Theme.Accent)) g.FillPath(b, p);
            // The mark at 100 %, the file's own level.
            using (var pen = new Pen(Theme.Muted, Ui.S(1.5f))) g.DrawLine(pen, Pad + w / 2, cy - Ui.S(7f), Pad + w / 2, cy + Ui.S(7f));
            // The thumb grows slightly while hovered or pressed.
            float r = Hot || Pressed ? Ui.S(7f) : Ui.S(6f);
            using (var b = new SolidBrush(Theme.Text)) g.FillEllipse(b, x - r, cy - r, 2 * r, 2 * r);
        }
    }
}
