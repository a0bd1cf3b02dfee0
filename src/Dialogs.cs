/*
 * Two small fixed-size modal forms built from the owner-drawn widgets. One shows the product name,
 * the assembly version and the playback engine. The other appears once the trial period has ended
 * and offers a purchase. Both place controls at absolute positions, turn automatic scaling off,
 * and theme the title bar once the window handle exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenviVio
{
    // Acerca de: nombre, versión y motor de reproducción.
    internal sealed class AboutDialog : Form
    {
        public AboutDialog()
        {
            Text = "Acerca de FenviVio";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Automatic scaling is off, so the layout is exactly the Ui.S values given below.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Ui.S(400), Ui.S(190));
            BackColor = Theme.Panel;
            Font = Ui.Body;

            var name = new FlatLabel(Ui.Title, false) { Location = new Point(Ui.S(20), Ui.S(18)) };
            name.SetText("FenviVio");
            Version v = typeof(AboutDialog).Assembly.GetName().Version;
            var version = new FlatLabel(Ui.Body, true) { Location = new Point(Ui.S(20), Ui.S(54)), Height = Ui.S(22) };
            version.SetText("Versión " + v.ToString(3));
            var engine = new FlatLabel(Ui.Body, true) { Location = new Point(Ui.S(20), Ui.S(80)), Height = Ui.S(22) };
            engine.SetText("Motor de reproducción: libmpv");
            var close = new TextButton("Cerrar", true);
            // The button is placed against the bottom-right corner, Ui.S(20) from the right and
            // Ui.S(16) from the bottom; its size comes from the TextButton constructor.
            close.Location = new Point(ClientSize.Width - close.Width - Ui.S(20), ClientSize.Height - close.Height - Ui.S(16));
            close.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { name, version, engine, close });
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter and Escape both close, since closing is the dialog's only action.
            if (keyData == Keys.Return || keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Theming the title bar needs a window handle, so it waits for OnHandleCreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.ApplyTitleBar(this); }
    }

    // Prueba vencida: ofrece comprar; Purchased dice si la compra se hizo.
    internal sealed class TrialDialog : Form
    {
        /// <summary>
        /// Set by each purchase attempt; when it is true the dialog also closes with
        /// DialogResult.OK.
        /// </summary>
        public bool Purchased { get; private set; }
        private readonly FlatLabel _status;

        public TrialDialog()
        {
            Text = "FenviVio";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Ui.S(440), Ui.S(180));
            BackColor = Theme.Panel;
            Font = Ui.Body;

            var title = new FlatLabel(Ui.Title, false) { Location = new Point(Ui.S(20), Ui.S(18)) };
            title.SetText("El periodo de prueba ha terminado");
            var body = new FlatLabel(Ui.Body, true) { Location = new Point(Ui.S(20), Ui.S(56)), Height = Ui.S(22) };
            body.SetText("Compra FenviVio para seguir usándolo.");
            _status = new FlatLabel(Ui.Small, true) { Location = new Point(Ui.S(20), Ui.S(84)), Height = Ui.S(20) };
            var buy = new TextButton("Comprar", true);
            var close = new TextButton("Cerrar", false);
            buy.Location = new Point(ClientSize.Width - buy.Width - Ui.S(20), ClientSize.Height - buy.Height - Ui.S(16));
            close.Location = new Point(buy.Left - close.Width - Ui.S(10), buy.Top);
            buy.Click += async (s, e) =>
            {
                // The button stays disabled across the await, so a second click cannot start
                // another purchase while one is pending.
                buy.Enabled = false;
                // The dialog's window handle is passed to the purchase call. The continuation
                // resumes on the UI thread through the WinForms synchronization context, so
                // controls may be touched after the await.
                Purchased = await StoreLicense.PurchaseAsync(Handle);
                buy.Enabled = true;
                // Only a successful purchase closes the dialog; otherwise it stays open with a
                // status line, so the user can try again or close it.
                if (Purchased) { DialogResult = DialogResult.OK; Close(); }
                else _status.SetText("No se ha completado la compra.");
            };
            close.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { title, body, _status, close, buy });
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.ApplyTitleBar(this); }
    }
}
