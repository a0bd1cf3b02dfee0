/*
 * Paints a start screen in one of two modes and hosts three clickable controls over it. In welcome
 * mode it draws a two-part logo and drop hints, and shows the open button, the about link and, if
 * trial text is set, the trial link. In audio mode it draws an accent circle with an audio glyph
 * and the audio name, and hides all three controls. The host switches modes with ShowWelcome and
 * ShowAudio and sets or clears the trial text with SetTrial. The controls' clicks come back out as
 * OpenClicked, AboutClicked and BuyClicked, with the panel as sender.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenviVio {
    // Pantalla de bienvenida (antes de abrir nada): logo + hint de arrastrar/abrir, o tarjeta del audio.
    internal sealed class HomePanel : ThemedPanel {
        private readonly TextButton _open;
        private readonly FlatLabel _about;
        /// <summary>
        /// Null means welcome mode; any other value, even an empty string, selects the audio card,
        /// and AudioMode reads it.
        /// </summary>
        private string _audioName;
        private readonly FlatLabel _trial;
        /// <summary>
        /// Kept apart from the label so ShowWelcome can bring the trial link back after audio mode
        /// has hidden it.
        /// </summary>
        private string _trialText;

        public event EventHandler AboutClicked;
        public event EventHandler BuyClicked;
        public event EventHandler OpenClicked;

        public bool AudioMode { get { return _audioName != null; } }

        public HomePanel() {
            BackSource = () => Theme.Bg;
            RefreshTheme();
            _open = new TextButton("Abrir archivo…", true);
            // Re-raises the click with the panel rather than the button as sender; the null check
            // covers an event with no subscribers.
            _open.Click += delegate(object s, EventArgs e) { if (OpenClicked != null) OpenClicked(this, e); };
            Controls.Add(_open);
            _about = new FlatLabel(Ui.Small, true) { Highlight = true, Cursor = Cursors.Hand, Height = Ui.S(24) };
            _about.SetText("Acerca de FenviVio (F1)");
            _about.Click += delegate(object s, EventArgs e) { if (AboutClicked != null) AboutClicked(this, e); };
            Controls.Add(_about);
            // Starts hidden; only SetTrial with non-null text, or a later ShowWelcome, can show
            // it.
            _trial = new FlatLabel(Ui.BodyBold, false) { Highlight = true, Cursor = Cursors.Hand, Height = Ui.S(26), Visible = false };
            _trial.Click += delegate(object s, EventArgs e) { if (BuyClicked != null) BuyClicked(this, e); };
            Controls.Add(_trial);
        }

        /// <summary>
        /// Null hides the link but leaves its last text on the label; in audio mode the text is
        /// stored yet stays hidden until ShowWelcome.
        /// </summary>
        public void SetTrial(string text) {
            _trialText = text;
            if (text != null) _trial.SetText(text);
            _trial.Visible = text != null && _audioName == null;
            // Re-runs OnLayout so the trial link is re-centred above the about link.
            PerformLayout();
        }

        public void ShowWelcome() {
            _audioName = null;
            _open.Visible = _about.Visible = true;
            // Restores trial visibility from the stored text, since ShowAudio hid it.
            _trial.Visible = _trialText != null;
            Invalidate();
        }

        public void ShowAudio(string name) {
            _audioName = name;
            // All three controls hide, so only the painted card remains.
            _open.Visible = _about.Visible = _trial.Visible = false;
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            if (_open == null || _about == null || _trial == null) return;   // antes de que el ctor cree los controles
            // Centred horizontally and below the painted hints; for example, with a height of 600
            // its top sits at 300 plus S(52).
            _open.Location = new Point((Width - _open.Width) / 2, Height / 2 + Ui.S(52));
            _about.Location = new Point((Width - _about.Width) / 2, Height - _about.Height - Ui.S(14));
            // Sits directly above the about link with a small scaled gap, so both stay pinned to
            // the bottom edge.
            _trial.Location = new Point((Width - _trial.Width) / 2, _about.Top - _trial.Height - Ui.S(4));
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int cx = Width / 2;
            int cy = Height / 2;
            const TextFormatFlags tf = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            // The audio card returns early, so the logo and hints are never drawn behind it.
            if (_audioName != null) {
                float r = Ui.S(112f);
                using (var circ = new SolidBrush(Theme.Accent))
                    g.FillEllipse(circ, cx - r / 2f, cy - r / 2f - Ui.S(30), r, r);
                // The glyph is drawn into the same square as the circle, shifted up by S(30), so
                // it lands in the circle's centre.
                using (var bf = new Font(Ui.IconsBig.FontFamily, 34f))
                    TextRenderer.DrawText(g, Glyph.Audio, bf, new Rectangle((int)(cx - r / 2f), (int)(cy - r / 2f - Ui.S(30)), (int)r, (int)r), Theme.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The name wraps inside 20 px side margins and a 60 px box, ending in an ellipsis
                // when it does not fit.
                TextRenderer.DrawText(g, _audioName, Ui.Lead, new Rectangle(Ui.S(20), cy + Ui.S(46), Width - Ui.S(40), Ui.S(60)), Theme.Text, tf | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                return;
            }
            // Logo: medido para centrar "FenviVio" entero
            Size sz1 = TextRenderer.MeasureText(g, "Fenvi", Ui.LogoBold, Size.Empty, TextFormatFlags.NoPadding);
            Size sz2 = TextRenderer.MeasureText(g, "Vio", Ui.LogoLight, Size.Empty, TextFormatFlags.NoPadding);
            // Both halves are measured so the combined word is centred; with widths 200 and 120
            // the logo starts 160 px left of centre.
            int lx = cx - (sz1.Width + sz2.Width) / 2;
            int ly = cy - Ui.S(120);
            TextRenderer.DrawText(g, "Fenvi", Ui.LogoBold, new Point(lx, ly), Theme.Text, TextFormatFlags.NoPadding);
            // "Vio" starts exactly where "Fenvi" ends, drawn in the accent colour.
            TextRenderer.DrawText(g, "Vio", Ui.LogoLight, new Point(lx + sz1.Width, ly), Theme.Accent, TextFormatFlags.NoPadding);
            int hy = cy - Ui.S(40);
            TextRenderer.DrawText(g, "Arrastra aquí cualquier vídeo o audio", Ui.Lead, new Rectangle(0, hy, Width, Ui.S(30)), Theme.Text, tf);
            TextRenderer.DrawText(g, "ProRes, DNxHR, H.264, H.265, MXF, MKV, AVI, WAV, AIFF… se abre al instante.", Ui.Body, new Rectangle(0, cy - Ui.S(6), Width, Ui.S(22)), Theme.Muted, tf);
            TextRenderer.DrawText(g, "o pulsa  O", Ui.Small, new Rectangle(0, cy + Ui.S(104), Width, Ui.S(20)), Theme.Muted, tf);
        }
    }
}
