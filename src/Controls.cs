/*
 * Owner-drawn widgets built on one base class, FlatControl, which tracks whether the pointer is
 * over the control and whether the left button is held down. It repaints on each change of those
 * flags and again whenever Theme.Changed fires, so each subclass only paints from those flags and
 * the current Theme colours in OnPaint. Every widget clears to its parent's back colour first, so
 * the corners around its rounded shapes blend into the hosting panel. ThemedPanel is the container
 * counterpart and takes its back colour from a delegate on every theme change. Dropdown opens a
 * ContextMenuStrip painted by ThemedMenuRenderer and reports a user's choice through its Changed
 * event.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenviVio
{
    // ===================== Base of the owner-drawn widgets ====================
    internal class FlatControl : Control
    {
        /// <summary>The pointer is over the control.</summary>
        protected bool Hot { get; private set; }
        /// <summary>The left button went down on the control and has not been released.</summary>
        protected bool Pressed { get; private set; }
        /// <summary>
        /// Painting clears to this colour, so the area outside rounded shapes matches the host;
        /// with no parent yet it falls back to Theme.Panel.
        /// </summary>
        protected Color ParentBack { get { return Parent != null ? Parent.BackColor : Theme.Panel; } }

        public FlatControl()
        {
            // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint.
            // OptimizedDoubleBuffer hides the flash of the clear-then-draw pattern, and
            // ResizeRedraw repaints on every resize because all shapes depend on Width and Height.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            // Each theme switch repaints the control; the event holds a reference to this
            // control's Invalidate until Dispose removes it.
            Theme.Changed += Invalidate;
        }

        protected override void Dispose(bool disposing)
        {
            // Removed before base disposal, so a later theme change does not call Invalidate on a
            // disposed control.
            Theme.Changed -= Invalidate;
            base.Dispose(disposing);
        }

        protected override void OnMouseEnter(EventArgs e) { Hot = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// A move also sets Hot, in case it arrives without a prior enter; it invalidates only when
        /// the flag flips, not on every move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { if (!Hot) { Hot = true; Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { Hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button sets Pressed, but OnMouseUp clears it for any button, so
            // releasing another button during a left press also ends the pressed state.
            if (e.Button == MouseButtons.Left) { Pressed = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { Pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    }

    // ===================== Text label, or a link in the accent colour ====================
    internal sealed class FlatLabel : FlatControl
    {
        /// <summary>
        /// When Highlight is off, selects Theme.Muted instead of Theme.Text for the text.
        /// </summary>
        private readonly bool _muted;
        /// <summary>Draws the text as a clickable link in the accent colour.</summary>
        public bool Highlight { get; set; }

        public FlatLabel(Font font, bool muted)
        {
            Font = font;
            _muted = muted;
        }

        /// <summary>Sets the text and fits the width to it; the height grows to the text, never shrinks.</summary>
        public void SetText(string text)
        {
            Text = text;
            Size sz = TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // The width is the measured text plus a small margin. The height only grows, through
            // Math.Max with the current Height, so a Height set by the caller before SetText is
            // kept when the text is shorter.
            Size = new Size(sz.Width + Ui.S(2), Math.Max(Height, sz.Height));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(ParentBack);
            // Highlight takes priority over muted; a highlighted label switches to AccentHover
            // while the pointer is over it, and this is the only place Hot affects a label.
            Color c = Highlight ? (Hot ? Theme.AccentHover : Theme.Accent) : _muted ? Theme.Muted : Theme.Text;
            // SingleLine with EndEllipsis cuts text that no longer fits, for example when Text is
            // assigned directly without SetText, or when the label is later narrowed.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, c,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }

    // ===================== Square glyph button ====================
    internal sealed class IconButton : FlatControl
    {
        private string _glyph;
        private bool _toggled;

        public IconButton(string glyph, int size)
        {
            _glyph = glyph;
            // The square side is passed through Ui.S, and the button never resizes after
            // construction.
            Size = new Size(Ui.S(size), Ui.S(size));
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Both setters repaint only on a real change, so assigning the same glyph or state again
        /// causes no redraw.
        /// </summary>
        public string Glyph { get { return _glyph; } set { if (value != _glyph) { _glyph = value; Invalidate(); } } }
        /// <summary>Shown as switched on (loop, boost, an open side panel).</summary>
        public bool Toggled { get { return _toggled; } set { if (value != _toggled) { _toggled = value; Invalidate(); } } }
        /// <summary>A round button filled with the accent colour (the play button).</summary>
        public bool Accent { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Insetting by half a pixel and shrinking by 1.5 keeps the anti-aliased edge of the
            // fill inside the client area instead of clipping it at the right and bottom.
            var r = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
            // Disabled takes priority over Toggled, so a disabled toggled button is drawn in the
            // line colour; an Accent button overrides this colour again below.
            Color fore = !Enabled ? Theme.Line : Toggled ? Theme.Accent : Theme.Text;
            // An Accent button always gets the filled circle, even when disabled; only the hover
            // tint needs Enabled, and the glyph is always drawn in OnAccent.
            if (Accent)
            {
                using (var b = new SolidBrush(Enabled && Hot ? Theme.AccentHover : Theme.Accent)) g.FillEllipse(b, r);
                fore = Theme.OnAccent;
            }
            else if (Enabled && (Hot || Toggled))
            {
                // A plain button gets a rounded hover plate both on hover and while toggled, so a
                // toggled button stays highlighted after the pointer leaves.
                using (GraphicsPath p = Ui.Rounded(r, Ui.S(6))) using (var b = new SolidBrush(Theme.Hover)) g.FillPath(b, p);
            }
            // The glyph always uses Ui.IconsBig, whatever the button's own Font is, and is centred
            // in the whole client rectangle.
            TextRenderer.DrawText(g, _glyph, Ui.IconsBig, ClientRectangle, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // ===================== Text button ====================
    internal sealed class TextButton : FlatControl
    {
        private readonly bool _primary;

        public TextButton(string text, bool primary)
        {
            Text = text;
            _primary = primary;
            Font = Ui.BodyBold;
            Cursor = Cursors.Hand;
            // The text is measured only here, so setting Text later does not resize the button.
            Size sz = TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPadding);
            // The width is the text plus Ui.S(32), but never less than Ui.S(96): a measured width
            // of 40 gives 40 + Ui.S(32), and Ui.S(96) wins whenever that sum is smaller. The
            // height is fixed at Ui.S(36).
            Size = new Size(Math.Max(Ui.S(96), sz.Width + Ui.S(32)), Ui.S(36));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Ui.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                // A primary button is a solid accent fill. A secondary button is a field-coloured
                // fill with a line-coloured outline. Each switches to its hover colour only while
                // enabled.
                if (_primary)
                    using (var b = new SolidBrush(Enabled && Hot ? Theme.AccentHover : Theme.Accent)) g.FillPath(b, p);
                else
                {
                    using (var b = new SolidBrush(Enabled && Hot ? Theme.Hover : Theme.Field)) g.FillPath(b, p);
                    using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, p);
                }
            }
            // Disabled text is muted for both kinds, while the background keeps its non-hover
            // fill.
            Color fore = !Enabled ? Theme.Muted : _primary ? Theme.OnAccent : Theme.Text;
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    // ===================== Panel that follows the theme ====================
    internal class ThemedPanel : Panel
    {
        private bool _topLine;
        /// <summary>The back colour, asked again on every theme change; Theme.Panel by default.</summary>
        public Func<Color> BackSource { get; set; } = () => Theme.Panel;
        /// <summary>Draws a hairline in the theme's line colour along the top edge.</summary>
        public bool TopLine { get { return _topLine; } set { _topLine = value; Invalidate(); } }

        public ThemedPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            // This first call runs before any object initializer, so a BackSource assigned in an
            // initializer takes effect only at the next theme change or at an explicit
            // RefreshTheme call.
            RefreshTheme();
            Theme.Changed += RefreshTheme;
        }

        public void RefreshTheme()
        {
            // The delegate is called again on each refresh, so a panel can follow any theme
            // colour, not only Theme.Panel.
            BackColor = BackSource();
            // Invalidate(true) also repaints the child controls, which clear to their parent's
            // back colour and so must redraw when it changes.
            Invalidate(true);
        }

        protected override void Dispose(bool disposing)
        {
            Theme.Changed -= RefreshTheme;
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The hairline is drawn after the base painting, so it sits over the background along
            // y = 0 across the full width.
            if (_topLine) using (var pen = new Pen(Theme.Line)) e.Graphics.DrawLine(pen, 0, 0, Width, 0);
        }
    }

    // ===================== Progress line ====================
    internal sealed class ProgressLine : FlatControl
    {
        private double _value;
        /// <summary>From 0 to 1.</summary>
        public double Value
        {
            get { return _value; }
            // Clamped to 0..1, for example 1.4 is stored as 1 and -0.2 as 0, so the fill never
            // runs past the track; it repaints even when the value is unchanged.
            set { _value = Math.Max(0, Math.Min(1, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A radius of half the height makes both ends of the track and the fill semicircular.
            float rad = Height / 2f;
            using (GraphicsPath p = Ui.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), rad))
            using (var b = new SolidBrush(Theme.Field)) g.FillPath(b, p);
            // The fill covers a fraction of the usable width: a Value of 0.25 on a control 101
            // wide gives 25.
            float w = (float)((Width - 1) * _value);
            // At a Value of 0 no fill path is built at all.
            if (w > 0)
                using (GraphicsPath p = Ui.Rounded(new RectangleF(0, 0, w, Height - 1), rad))
                using (var b = new SolidBrush(Theme.Accent)) g.FillPath(b, p);
        }
    }

    // ===================== Dropdown list ====================
    internal sealed class Dropdown : FlatControl
    {
        /// <summary>
        /// Starts empty with no selection, so nothing is painted in the field until SetItems
        /// supplies items and a valid index.
        /// </summary>
        private string[] _items = new string[0];
        private int _index = -1;
        /// <summary>
        /// One menu per dropdown; SetItems rebuilds it and every open reuses it.
        /// </summary>
        private readonly ContextMenuStrip _menu;
        /// <summary>
        /// Raised only when the user picks an item from the menu, never by the Index setter or by
        /// SetItems.
        /// </summary>
        public event Action<int> Changed;

        public Dropdown()
        {
            Cursor = Cursors.Hand;
            Font = Ui.Body;
            Height = Ui.S(36);
            _menu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), ShowImageMargin = false, ShowCheckMargin = true, Font = Ui.Body };
        }

        public void SetItems(string[] items, int index)
        {
            _items = items;
            _menu.Items.Clear();
            for (int i = 0; i < items.Length; i++)
            {
                // A copy of the loop variable for each pass, so every Click handler keeps its own
                // index instead of sharing the final value of i.
                int at = i;
                var mi = new ToolStripMenuItem(items[i]);
                mi.Click += (s, e) => Choose(at);
                _menu.Items.Add(mi);
            }
            // The index is stored without raising Changed; an index outside the items is kept as
            // given and paints as an empty field.
            Index = index;
        }

        public int Index
        {
            get { return _index; }
            set { if (value != _index) { _index = value; Invalidate(); } }
        }

        private void Choose(int i)
        {
            // Picking the item that is already selected does nothing and raises no event.
            if (i == _index) return;
            _index = i; Invalidate();
            Changed?.Invoke(i);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Worked out before base.OnMouseUp clears Pressed. The menu opens only for a
            // left-button press released inside the control, so dragging off the control cancels
            // the open.
            bool was = Pressed && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location);
            base.OnMouseUp(e);
            if (!was) return;
            // Check marks are synced to the current index at each open because Index may have
            // changed in code; the cast depends on SetItems adding only ToolStripMenuItem entries.
            for (int i = 0; i < _menu.Items.Count; i++) ((ToolStripMenuItem)_menu.Items[i]).Checked = i == _index;
            // The menu is made at least as wide as the dropdown and opens directly below it.
            _menu.MinimumSize = new Size(Width, 0);
            _menu.Show(this, new Point(0, Height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Ui.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                using (var b = new SolidBrush(Hot ? Theme.Hover : Theme.Field)) g.FillPath(b, p);
                using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, p);
            }
            // An index of -1, or one out of range, shows an empty field.
            string text = _index >= 0 && _index < _items.Length ? _items[_index] : "";
            // The rightmost Ui.S(32) holds the chevron; the text area stops where that column
            // starts and ends in an ellipsis before it.
            int arrow = Ui.S(32);
            TextRenderer.DrawText(g, text, Font, new Rectangle(Ui.S(12), 0, Width - Ui.S(12) - arrow, Height), Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Glyph.ChevronDown, Ui.IconsBig, new Rectangle(Width - arrow, 0, arrow, Height), Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // ===================== Menu renderer in theme colours ====================
    internal sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Flat theme colours replace the professional renderer's gradients; they are read at
        /// render time, so menus follow the current theme without being rebuilt.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(Theme.Panel)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Width - 1 and Height - 1 keep the right and bottom edges inside the strip, since the
            // outline of DrawRectangle reaches one pixel past the given size.
            using (var pen = new Pen(Theme.Line)) e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(Theme.Panel)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // The fill starts at the item's own origin and covers its full size, so the selected
            // highlight spans the check margin too.
            var r = new Rectangle(Point.Empty, e.Item.Size);
            using (var b = new SolidBrush(e.Item.Selected ? Theme.Hover : Theme.Panel)) e.Graphics.FillRectangle(b, r);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // A checked menu item's text is drawn in the accent colour; every other item uses the
            // plain text colour.
            e.TextColor = e.Item is ToolStripMenuItem mi && mi.Checked ? Theme.Accent : Theme.Text;
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Replaces the default check glyph with an accent dot; (r.Width - d) / 2 centres it, so a
        /// rectangle 16 wide and a dot 6 wide leave 5 on each side.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = e.ImageRectangle;
            float d = Ui.S(6f);
            using (var b = new SolidBrush(Theme.Accent))
                e.Graphics.FillEllipse(b, r.X + (r.Width - d) / 2f, r.Y + (r.Height - d) / 2f, d, d);
        }
    }
}
