/*
 * A side panel that shows one of three stacked pages at a time under a shared title header: file
 * information, the playlist or the markers. Each page is a ThemedPanel holding its view and, on
 * the two list pages, a footer row of two buttons. The views and buttons are public fields, so the
 * owner fills them and wires their events. PlaylistBox and InfoView draw their own rows in theme
 * colours, and the marker page has a hint label that RefreshMarkerHint shows while the marker list
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FenviVio
{
    // Panel lateral: información del archivo, lista de reproducción o marcadores.
    internal sealed class SidePanel : ThemedPanel
    {
        internal enum Mode { Info, Playlist, Markers }

        public Mode Current { get; private set; }
        public readonly PlaylistBox List = new PlaylistBox { Dock = DockStyle.Fill };
        public readonly MarkerBox Markers = new MarkerBox { Dock = DockStyle.Fill };
        public readonly InfoView Info = new InfoView { Dock = DockStyle.Fill };
        public readonly TextButton AddButton = new TextButton("Añadir…", true);
        public readonly TextButton ClearButton = new TextButton("Vaciar", false);
        public readonly TextButton MarkExportButton = new TextButton("Exportar…", true);
        public readonly TextButton MarkClearButton = new TextButton("Borrar todos", false);

        private readonly FlatLabel _title = new FlatLabel(Ui.Title, false);
        /// <summary>
        /// Docked to the top of the markers page, above the marker list.
        /// </summary>
        private readonly FlatLabel _markerHint = new FlatLabel(Ui.Small, true) { Dock = DockStyle.Top, Height = Ui.S(40) };
        private readonly ThemedPanel _info, _playlist, _markers;

        public SidePanel()
        {
            Width = Ui.S(330);
            Padding = new Padding(Ui.S(12), 0, Ui.S(12), 0);
            var header = new ThemedPanel { Dock = DockStyle.Top, Height = Ui.S(52) };
            _title.Location = new Point(0, Ui.S(14));
            header.Controls.Add(_title);
            _markerHint.SetText("Sin marcadores: pulsa M para poner uno.");

            _info = Page(Info, null, null);
            _playlist = Page(List, AddButton, ClearButton);
            _markers = Page(Markers, MarkExportButton, MarkClearButton);
            // Added after the view and the footer, so it is docked first and takes the top edge
            // before the list fills the rest.
            _markers.Controls.Add(_markerHint);
            // Docking runs from the end of the collection back to the start, so the header, added
            // last, takes the top edge first and the fill pages share the space below it.
            Controls.AddRange(new Control[] { _info, _playlist, _markers, header });
            // Starts on the info page, which also sets the title.
            Show(Mode.Info);
        }

        /// <summary>A page: its view filling the space above a row of two buttons.</summary>
        private static ThemedPanel Page(Control view, TextButton left, TextButton right)
        {
            var page = new ThemedPanel { Dock = DockStyle.Fill };
            page.Controls.Add(view);
            // With no left button the page has no footer, and right is never read.
            if (left != null)
            {
                var foot = new ThemedPanel { Dock = DockStyle.Bottom, Height = Ui.S(60) };
                foot.Controls.Add(left);
                foot.Controls.Add(right);
                foot.Layout += (s, e) =>
                {
                    // Positions are set on every layout pass of the footer: the left button is
                    // centred vertically at x 0, and the right one follows Ui.S(8) after it on the
                    // same row.
                    left.Location = new Point(0, (foot.Height - left.Height) / 2);
                    right.Location = new Point(left.Right + Ui.S(8), left.Top);
                };
                page.Controls.Add(foot);
            }
            return page;
        }

        public void Show(Mode mode)
        {
            Current = mode;
            // Any mode other than Info or Playlist gets the markers title.
            _title.SetText(mode == Mode.Info ? "Información" : mode == Mode.Playlist ? "Lista de reproducción" : "Marcadores");
            // Exactly one page is visible at a time.
            _info.Visible = mode == Mode.Info;
            _playlist.Visible = mode == Mode.Playlist;
            _markers.Visible = mode == Mode.Markers;
        }

        /// <summary>Shows the hint that M places a marker while the list is empty.</summary>
        public void RefreshMarkerHint()
        {
            // Must be called after the Markers items change, because nothing here watches the
            // list.
            _markerHint.Visible = Markers.Items.Count == 0;
        }
    }

    /// <summary>
    /// The playlist: items are full paths, each row shows the file name; ActiveIndex is the row
    /// playing. Painted like MarkerBox.
    /// </summary>
    internal sealed class PlaylistBox : ListBox
    {
        public event Action<int> PlayRequested;
        public event Action<int> RemoveRequested;
        /// <summary>Row that is playing, -1 for none.</summary>
        public int ActiveIndex = -1;

        public PlaylistBox()
        {
            // Every row is ItemHeight tall and drawn by OnDrawItem.
            DrawMode = DrawMode.OwnerDrawFixed;
            BorderStyle = BorderStyle.None;
            // Turning IntegralHeight off lets the docked list take any height instead of snapping
            // to whole rows.
            IntegralHeight = false;
            ItemHeight = Ui.S(36);
            Font = Ui.Body;
            ApplyTheme();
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
            // Skips the -1 index a ListBox can pass, for example when it is empty.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            var g = e.Graphics;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            bool act = e.Index == ActiveIndex;
            // The row background is cleared first, because the default drawing is not used.
            using (var bg = new SolidBrush(Theme.Panel)) g.FillRectangle(bg, e.Bounds);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (sel || act)
            {
                var chip = new RectangleF(e.Bounds.X, e.Bounds.Y + 1, e.Bounds.Width - 1, e.Bounds.Height - 2);
                // The playing row gets an accent tint at low alpha, stronger on the dark theme (46
                // against 28 of 255). A selected row that is not playing gets the hover colour,
                // and playing wins when both apply.
                Color fill = act ? Color.FromArgb(Theme.Dark ? 46 : 28, Theme.Accent) : Theme.Hover;
                using (var p = Ui.Rounded(chip, Ui.S(6f))) using (var b = new SolidBrush(fill)) g.FillPath(b, p);
            }
            int tx = e.Bounds.X + Ui.S(12);
            // Items hold full paths, but each row shows only the file name, bold and in the accent
            // colour for the playing row.
            TextRenderer.DrawText(g, Path.GetFileName((string)Items[e.Index]), act ? Ui.BodyBold : Ui.Body,
                new Rectangle(tx, e.Bounds.Y, e.Bounds.Width - tx - Ui.S(8), e.Bounds.Height), act ? Theme.Accent : Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // IndexFromPoint gives -1 below the last row, so double-clicking empty space plays
            // nothing.
            int i = IndexFromPoint(e.Location);
            if (i >= 0) PlayRequested?.Invoke(i);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            int i = SelectedIndex;
            // Enter asks to play and Delete asks to remove the selected row; handled keys do not
            // reach the base handler.
            if (i >= 0 && e.KeyCode == Keys.Return) { PlayRequested?.Invoke(i); e.Handled = true; return; }
            if (i >= 0 && e.KeyCode == Keys.Delete) { RemoveRequested?.Invoke(i); e.Handled = true; return; }
            base.OnKeyDown(e);
        }
    }

    /// <summary>Rows of name and value; a row with a null value is a section heading.</summary>
    internal sealed class InfoView : FlatControl
    {
        /// <summary>
        /// Each row is (name, value); a null value marks a section heading.
        /// </summary>
        private (string, string)[] _rows = new (string, string)[0];

        public void SetRows(IEnumerable<(string, string)> rows)
        {
            _rows = rows.ToArray();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            const TextFormatFlags tf = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // key is the width of the name column; values start at that x.
            int y = 0, key = Ui.S(110);
            // With no rows only the placeholder line is drawn.
            if (_rows.Length == 0)
                TextRenderer.DrawText(g, "Abre un archivo para ver sus datos.", Ui.Small, new Rectangle(0, 0, Width, Ui.S(20)), Theme.Muted, tf);
            foreach (var (name, value) in _rows)
            {
                if (value == null)
                {
                    // Every heading but the first gets Ui.S(10) of extra space above it; rows are
                    // drawn Ui.S(22) tall but advance Ui.S(24), which leaves a small gap.
                    if (y > 0) y += Ui.S(10);
                    // Headings are upper-cased in the small font and the accent colour, across the
                    // full width.
                    TextRenderer.DrawText(g, name.ToUpperInvariant(), Ui.Small, new Rectangle(0, y, Width, Ui.S(22)), Theme.Accent, tf);
                    y += Ui.S(24);
                    continue;
                }
                TextRenderer.DrawText(g, name, Ui.Body, new Rectangle(0, y, key, Ui.S(22)), Theme.Muted, tf);
                TextRenderer.DrawText(g, value, Ui.Body, new Rectangle(key, y, Width - key, Ui.S(22)), Theme.Text, tf);
                y += Ui.S(24);
            }
        }
    }
}
