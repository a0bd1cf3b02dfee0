/*
 * Shows a small modal progress window for one export job. It builds an Exporter in the constructor
 * and starts both the stopwatch and the export only once the window is shown. Each Progress report
 * becomes a bar value, a floored percentage and a remaining-time estimate. The window closes only
 * from the Finished event, which stores the error text and sets DialogResult to OK on success or
 * Cancel otherwise; a close request before then is turned into a cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenviVio
{
    internal sealed class ExportDialog : Form
    {
        public string Error { get; private set; }

        readonly FlatLabel _title;
        readonly FlatLabel _file;
        readonly FlatLabel _pct;
        readonly ProgressLine _bar;
        readonly TextButton _cancel;
        /// <summary>
        /// Measures time since the export started; its elapsed seconds feed the remaining-time
        /// estimate.
        /// </summary>
        readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
        readonly Exporter _exp;
        /// <summary>
        /// Set only by Finished; until then OnFormClosing refuses to close the window.
        /// </summary>
        bool _finished;

        public ExportDialog(ExportJob job)
        {
            Text = "Exportar";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(Ui.S(440), Ui.S(170));
            BackColor = Theme.Panel;
            Font = Ui.Body;

            _title = new FlatLabel(Ui.Title, false) { Location = new Point(Ui.S(20), Ui.S(14)) };
            _title.SetText(job.Kind == ExportKind.Sequence ? "Exportando secuencia " + job.Format.Ext.ToUpperInvariant() + "…"
                : job.Kind == ExportKind.Mp4 ? "Exportando MP4 compatible…" : "Exportando audio M4A…");
            _file = new FlatLabel(Ui.Body, true) { Location = new Point(Ui.S(20), Ui.S(42)), Height = Ui.S(22) };
            // For a sequence, shows the output folder name plus the frame pattern with #### in
            // place of the four-digit number, e.g. clip_PNG\clip_####.png.
            _file.SetText(job.Kind == ExportKind.Sequence
                ? Path.GetFileName(job.Output) + "\\" + job.BaseName + "_####." + job.Format.Ext
                : Path.GetFileName(job.Output));
            // Keeps the auto-sized label inside the 20-pixel side margins.
            if (_file.Width > ClientSize.Width - Ui.S(40)) _file.Width = ClientSize.Width - Ui.S(40);

            _bar = new ProgressLine { Bounds = new Rectangle(Ui.S(20), Ui.S(78), ClientSize.Width - Ui.S(40), Ui.S(6)) };
            _pct = new FlatLabel(Ui.Body, true) { Location = new Point(Ui.S(20), Ui.S(92)), Height = Ui.S(24) };
            _pct.SetText("Preparando…");
            _cancel = new TextButton("Cancelar", false);
            _cancel.Location = new Point(ClientSize.Width - _cancel.Width - Ui.S(20), ClientSize.Height - _cancel.Height - Ui.S(14));
            // The button is disabled so the cancel is sent once; the window itself closes later,
            // when Finished arrives.
            _cancel.Click += (s, e) => { _cancel.Enabled = false; _exp.Cancel(); };

            Controls.AddRange(new Control[] { _title, _file, _bar, _pct, _cancel });

            _exp = new Exporter(job);
            _exp.Progress += p =>
            {
                _bar.Value = p;
                // Floor keeps 0.999 at 99 %, so 100 % appears only when the export is done.
                string t = Math.Floor(p * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";
                double el = _sw.Elapsed.TotalSeconds;
                // Remaining time extrapolates linearly: at p = 0.25 after 10 s, 10 / 0.25 − 10 =
                // 30 s left. Values below 3 % and the final 100 % get no estimate.
                if (p > 0.03 && p < 1) t += "  ·  quedan ~" + MainForm.FormatTime(el / p - el);
                _pct.SetText(t);
            };
            // A cancelled export arrives here with a non-null error, so it ends as
            // DialogResult.Cancel.
            _exp.Finished += err => { _finished = true; Error = err; DialogResult = err == null ? DialogResult.OK : DialogResult.Cancel; Close(); };
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.ApplyTitleBar(this); }
        /// <summary>
        /// The stopwatch starts together with the export so the estimate measures only encoding
        /// time.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); _sw.Start(); _exp.Start(); }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // No se puede cerrar mientras se genera: cancelar primero.
            // A modal dialog's close button sets DialogResult to Cancel before this runs, so the
            // export's own end is what allows the close.
            if (!_finished)
            {
                // Closing is refused and turned into a cancel; the real close happens when
                // Finished arrives.
                e.Cancel = true; _cancel.Enabled = false; _exp.Cancel();
            }
            base.OnFormClosing(e);
        }
    }
}
