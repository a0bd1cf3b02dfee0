/*
 * Three themed input controls for settings panels. Segmented and CheckRow paint themselves with
 * Theme colours and Ui scaling, and use the press and hover state inherited from FlatControl. They
 * commit a change only when the left button is released, and they raise Changed only for that user
 * action, not when Index or Checked is set in code. NumberBox is a text field that accepts typed
 * digits and reads its text back as a number, with -1 when the text does not parse.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace FenviVio
{
    // ===================== Segmented (modern pill switcher) ====================
    internal sealed class Segmented : FlatControl
    {
        /// <summary>
        /// The item count sets each cell's width, so the same items must stay in place for the
        /// control's lifetime.
        /// </summary>
        private readonly string[] _items;
        private int _index;
        /// <summary>
        /// -1 means the pointer is over no segment.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Raised with the new index after a click selects a different segment.
        /// </summary>
        public event Action<int> Changed;
        public Segmented(params string[] items)
        {
            _items = items;
            Height = Ui.S(36);
            Cursor = Cursors.Hand;
            Font = Ui.BodyBold;
        }
        /// <summary>
        /// Setting this only repaints and does not raise Changed. A value outside the item range
        /// leaves every segment undrawn as selected.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set { if (value != _index) { _index = value; Invalidate(); } }
        }
        private RectangleF Cell(int i)
        {
            // One pixel is left for the border and the rest is split evenly; with Width 301 and
            // three items, the cells start at 0, 100 and 200.
            float w = (Width - 1f) / _items.Length;
            return new RectangleF(i * w, 0, w, Height - 1);
        }
        private int At(Point p)
        {
            // Returns the first cell that holds the point, or -1 when the point falls outside
            // every cell.
            for (int i = 0; i < _items.Length; i++) if (Cell(i).Contains(p)) return i;
            return -1;
        }
        /// <summary>
        /// Repaints only when the hovered segment actually changes, not on every move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int h = At(e.Location); if (h != _hover) { _hover = h; Invalidate(); } }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; base.OnMouseLeave(e); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Pressed is read before the base handler runs, so it reflects the state from before
            // the inherited release handling.
            bool was = Pressed && e.Button == MouseButtons.Left;
            base.OnMouseUp(e);
            int h = At(e.Location);
            // Releasing over the already selected segment or outside every cell changes nothing.
            if (was && h >= 0 && h != _index) { _index = h; Invalidate(); if (Changed != null) Changed(h); }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's colour lets the corners outside the rounded track blend
            // into the surrounding panel.
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset puts the one-pixel border on pixel centres, so the line stays
            // sharp.
            using (GraphicsPath track = Ui.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                using (SolidBrush fill = new SolidBrush(Theme.Field)) g.FillPath(fill, track);
                using (Pen line = new Pen(Theme.Line)) g.DrawPath(line, track);
            }
            float inset = Ui.S(3);
            for (int i = 0; i < _items.Length; i++)
            {
                RectangleF cell = Cell(i);
                // The pill is inset three scaled units on every side, so the track's border shows
                // around it.
                RectangleF pill = new RectangleF(cell.X + inset, cell.Y + inset, cell.Width - inset * 2, cell.Height - inset * 2);
                Color fore = Theme.Text;
                if (i == _index)
                {
                    using (GraphicsPath p = Ui.Rounded(pill, Ui.S(6))) using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillPath(b, p);
                    fore = Theme.OnAccent;
                }
                else if (i == _hover)
                {
                    using (GraphicsPath p = Ui.Rounded(pill, Ui.S(6))) using (SolidBrush b = new SolidBrush(Theme.Hover)) g.FillPath(b, p);
                }
                // Labels are centred in the whole cell rather than the pill and are cut short with
                // an ellipsis when the cell is too narrow.
                TextRenderer.DrawText(g, _items[i], i == _index ? Ui.BodyBold : Ui.Body, Rectangle.Round(cell), fore,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    // ===================== Checkbox row ====================
    internal sealed class CheckRow : FlatControl
    {
        private bool _checked;
        public event Action Changed;
        public CheckRow(string text)
        {
            Text = text; Cursor = Cursors.Hand; Font = Ui.Body; Height = Ui.S(30);
        }
        public bool Checked
        {
            get { return _checked; }
            set { if (value != _checked) { _checked = value; Invalidate(); } }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Toggles only when a left-button press is released inside the control; dragging out
            // before release cancels it.
            bool was = Pressed && ClientRectangle.Contains(e.Location) && e.Button == MouseButtons.Left;
            base.OnMouseUp(e);
            if (!was) return;
            _checked = !_checked; Invalidate();
            if (Changed != null) Changed();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float box = Ui.S(18), top = Ui.S(6);
            RectangleF r = new RectangleF(Ui.S(1), top, box, box);
            using (GraphicsPath path = Ui.Rounded(r, Ui.S(5)))
            {
                if (_checked)
                {
                    using (SolidBrush b = new SolidBrush(Hot ? Theme.AccentHover : Theme.Accent)) g.FillPath(b, path);
                    // The tick's three points are fractions of the box size, so the mark scales
                    // with Ui.S.
                    using (Pen pen = new Pen(Theme.OnAccent, Ui.S(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(pen, new[] { new PointF(r.X + box * .25f, r.Y + box * .52f), new PointF(r.X + box * .43f, r.Y + box * .7f), new PointF(r.X + box * .76f, r.Y + box * .32f) });
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(Theme.Field)) g.FillPath(b, path);
                    // While the pointer hovers, an unchecked box takes an accent border.
                    using (Pen pen = new Pen(Hot ? Theme.Accent : Theme.Muted, Ui.S(1.4f))) g.DrawPath(pen, path);
                }
            }
            // Text starts 30 scaled units in, past the 18-unit box.
            int tx = Ui.S(30);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(tx, (int)top - Ui.S(2), Width - tx, Ui.S(22)),
                Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // ===================== NumberBox (digits only field) ====================
    internal sealed class NumberBox : TextBox
    {
        public event Action ValueChanged;
        public NumberBox()
        {
            BorderStyle = BorderStyle.FixedSingle;
            Font = Ui.Body;
            TextAlign = HorizontalAlignment.Center;
            BackColor = Theme.Field;
            ForeColor = Theme.Text;
            // At most nine digits, which always fits in a long.
            MaxLength = 9;
        }
        public long Value
        {
            // NumberStyles.None rejects signs, spaces and separators, so empty text or any
            // non-digit character gives -1.
            get { long v; return long.TryParse(Text, NumberStyles.None, CultureInfo.InvariantCulture, out v) ? v : -1L; }
            // A negative value is written with its minus sign, which the getter then reads back as
            // -1.
            set { Text = value.ToString(CultureInfo.InvariantCulture); }
        }
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Only ASCII digits, the ones Value parses, and control characters pass, so Backspace
            // and clipboard shortcuts still work.
            if (!char.IsControl(e.KeyChar) && (e.KeyChar < '0' || e.KeyChar > '9')) e.Handled = true;
            base.OnKeyPress(e);
        }
        /// <summary>
        /// Fires on every text change, including those made through the Value setter.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); if (ValueChanged != null) ValueChanged(); }
    }
}
