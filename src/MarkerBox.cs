/*
 * Shows markers in an owner-drawn list and turns clicks and keys into index-based requests for the
 * host to handle: jump to, rename or remove the marker at a row. Items must be Marker objects.
 * Each row paints a flag, the name and a frame caption from FrameText, with a rounded highlight
 * for the selected row or the ActiveIndex row. Theme colours are applied at construction and again
 * on each Theme.Changed until disposal. MarkerNameDialog is the modal that collects a name and
 * returns it cleaned through MarkerStore.Clean.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace FenviVio
{
    /// <summary>
    /// The marker list the side panel shows the ruler's ticks in. Painted by hand rather
    /// than left to the native chrome it never matched — no hover, a white highlight and
    /// hairline borders are what a stock list is.
    /// </summary>
    internal sealed class MarkerBox : ListBox
    {
        /// <summary>
        /// True only from an Up or Down key press until the next key release;
        /// OnSelectedIndexChanged jumps only while it is set.
        /// </summary>
        bool _keyNav;

        /// <summary>
        /// Each event passes a row index into Items, not a frame number.
        /// </summary>
        public event Action<int> JumpRequested;
        public event Action<int> RenameRequested;
        public event Action<int> RemoveRequested;

        /// <summary>
        /// The default caption is the 1-based frame number, so frame 0 shows "1".
        /// </summary>
        public Func<long, string> FrameText = f => (f + 1).ToString(CultureInfo.InvariantCulture);
        /// <summary>Row that matches the playhead — shown in gold, the same read the ruler gives it. -1 for none.</summary>
        public int ActiveIndex = -1;

        public MarkerBox()
        {
            // Fixed owner draw routes every row through OnDrawItem at the single ItemHeight.
            DrawMode = DrawMode.OwnerDrawFixed;
            BorderStyle = BorderStyle.None;
            // With IntegralHeight off, the control can take any height instead of snapping to
            // whole rows.
            IntegralHeight = false;
            ItemHeight = Ui.S(44);
            Font = Ui.Body;
            ApplyTheme();
            // Pairs with the removal in Dispose; otherwise the static theme event would keep
            // calling into this control after it is disposed.
            Theme.Changed += ApplyTheme;
        }

        void ApplyTheme()
        {
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            Theme.Changed -= ApplyTheme;
            base.Dispose(disposing);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // An index of -1 or one past the end can arrive, for example on an empty list, and is
            // ignored.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            // Items must be Marker instances; anything else throws here.
            var m = (Marker)Items[e.Index];
            var g = e.Graphics;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            bool act = e.Index == ActiveIndex;

            // The whole row is first repainted in the panel colour, replacing the system selection
            // background.
            using (var bg = new SolidBrush(Theme.Panel)) g.FillRectangle(bg, e.Bounds);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Selection is a softly rounded chip, inset a pixel so it breathes inside
            // the list's own gutter instead of filling edge to edge the way a button does.
            if (sel || act)
            {
                var chip = new RectangleF(e.Bounds.X, e.Bounds.Y + 1, e.Bounds.Width - 1, e.Bounds.Height - 2);
                // The active row wins over the selected one: it gets the accent at alpha 46 in
                // dark themes or 28 in light ones, and a merely selected row gets the hover
                // colour.
                Color fill = act ? Color.FromArgb(Theme.Dark ? 46 : 28, Theme.Accent) : Theme.Hover;
                using (var p = Ui.Rounded(chip, Ui.S(6f)))
                using (var b = new SolidBrush(fill))
                    g.FillPath(b, p);
            }

            // Flag — it is what says where the cut falls, so it gets the gold the
            // ruler tick has instead of sitting as grey furniture beside the name.
            float fx = e.Bounds.X + Ui.S(12f);
            float fy = e.Bounds.Y + e.Bounds.Height / 2f;
            // Five points form a flag 10 units wide, flat on top and tapering to a point 6 units
            // below the row's middle.
            using (var fb = new SolidBrush(Theme.Accent))
                g.FillPolygon(fb, new[]
                {
                    new PointF(fx, fy - Ui.S(6f)),
                    new PointF(fx + Ui.S(10f), fy - Ui.S(6f)),
                    new PointF(fx + Ui.S(10f), fy + Ui.S(2f)),
                    new PointF(fx + Ui.S(5f), fy + Ui.S(6f)),
                    new PointF(fx, fy + Ui.S(2f))
                });

            // Text starts 32 units in, past the flag, and tw leaves an 8-unit right margin.
            int tx = e.Bounds.X + Ui.S(32);
            int tw = e.Bounds.Width - Ui.S(40);
            // The name fills the top half plus 2 units, bottom-aligned, and the frame caption
            // takes the rest below it, so the two lines meet near the middle.
            int half = e.Bounds.Height / 2;
            var flags = TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            // The active row's name takes the accent colour; long names end in an ellipsis, and &
            // is shown literally.
            TextRenderer.DrawText(g, m.Name, Ui.Body,
                new Rectangle(tx, e.Bounds.Y, tw, half + Ui.S(2)),
                act ? Theme.Accent : Theme.Text, flags);
            TextRenderer.DrawText(g, FrameText(m.Frame), Ui.Small,
                new Rectangle(tx, e.Bounds.Y + half + Ui.S(2), tw, half - Ui.S(2)),
                Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int i = IndexFromPoint(e.Location);
            // Only left clicks on a row jump; clicks below the last row return -1 and do nothing.
            if (i >= 0 && e.Button == MouseButtons.Left) JumpRequested?.Invoke(i);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int i = IndexFromPoint(e.Location);
            // A double click with any button on a row asks for a rename.
            if (i >= 0) RenameRequested?.Invoke(i);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            int i = SelectedIndex;
            // These keys act on the selected row and are marked handled so the list does not also
            // process them; with no selection they fall through to the base list.
            if (i >= 0 && e.KeyCode == Keys.Delete) { RemoveRequested?.Invoke(i); e.Handled = true; return; }
            if (i >= 0 && e.KeyCode == Keys.F2) { RenameRequested?.Invoke(i); e.Handled = true; return; }
            if (i >= 0 && e.KeyCode == Keys.Return) { JumpRequested?.Invoke(i); e.Handled = true; return; }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Jump only when the selection change came off the keyboard. Clicking scrubs
        /// the media and must not drag the selection with it; arrow keys navigate the
        /// list and must not leave the frame the user was last watching — the two were
        /// the readout lying about where the playhead was.
        /// </summary>
        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            // The base call raises SelectedIndexChanged before the jump, so subscribers see the
            // new selection first.
            base.OnSelectedIndexChanged(e);
            if (_keyNav && SelectedIndex >= 0) JumpRequested?.Invoke(SelectedIndex);
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            // Runs before the list moves its selection on Up or Down, and any other key resets it,
            // so mouse selection never triggers a jump.
            _keyNav = e.KeyCode == Keys.Up || e.KeyCode == Keys.Down;
            base.OnPreviewKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Cleared on release so later selection changes made by mouse or code do not jump.
            _keyNav = false;
            base.OnKeyUp(e);
        }
    }

    /// <summary>Small modal for entering a marker name.</summary>
    internal sealed class MarkerNameDialog : Form
    {
        readonly TextBox _box;
        /// <summary>
        /// Read after the dialog closes; the text comes back trimmed with tabs and line breaks
        /// turned to spaces, so it can be empty.
        /// </summary>
        public string Value { get { return MarkerStore.Clean(_box.Text); } }

        public MarkerNameDialog(string current, string subtitle, string title = "Nombre del marcador")
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Automatic scaling is off because every size already comes through Ui.S.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Ui.S(440), Ui.S(170));
            BackColor = Theme.Panel;
            Font = Ui.Body;
            KeyPreview = true;

            var hint = new FlatLabel(Ui.Small, true) { Location = new Point(Ui.S(20), Ui.S(14)), Height = Ui.S(22) };
            hint.SetText(subtitle);

            // MaxLength caps typed names at 200 characters; the initial text is shown as given.
            _box = new TextBox
            {
                Text = current,
                Font = Ui.Lead,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Field,
                ForeColor = Theme.Text,
                Location = new Point(Ui.S(20), Ui.S(44)),
                Width = ClientSize.Width - Ui.S(40),
                MaxLength = 200
            };

            var ok = new TextButton("Aceptar", true);
            var cancel = new TextButton("Cancelar", false);
            // OK sits 20 units from the right and 16 from the bottom; Cancel goes 10 units to its
            // left, centred on it vertically.
            ok.Location = new Point(ClientSize.Width - ok.Width - Ui.S(20), ClientSize.Height - ok.Height - Ui.S(16));
            cancel.Location = new Point(ok.Left - cancel.Width - Ui.S(10), ok.Top + (ok.Height - cancel.Height) / 2);
            // Both buttons set DialogResult before closing, so ShowDialog returns it.
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { hint, _box, cancel, ok });
            // Focus and select-all wait until the form is shown, so typing replaces the current
            // name at once.
            Shown += (s, e) => { _box.Focus(); _box.SelectAll(); };
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter accepts and Escape cancels from anywhere in the form, ahead of the focused
            // control.
            if (keyData == Keys.Return) { DialogResult = DialogResult.OK; Close(); return true; }
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs after the base handler, so the window handle already exists.
            Theme.ApplyTitleBar(this);
        }
    }
}
