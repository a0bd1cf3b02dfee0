/*
 * The main window of a media player. It builds the window's panels and bottom control bar, runs an
 * mpv instance that draws into a child panel, and keeps local state fields that follow mpv's
 * property notifications so the buttons, labels and seek bar can be redrawn. Input arrives by
 * three paths that all end in Dispatch: script messages from mpv's own window (bound through a
 * generated input.conf), ProcessCmdKey when the form has keyboard focus, and button clicks. A file
 * moves through PlayIndex, which resets per-file state and issues loadfile, then OnFileLoaded,
 * which sets _loaded, and then property updates through OnProperty. Mpv is created in OnLoad. On
 * closing, _mpv is set to null before it is disposed, so later Command and Set calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SysTimer = System.Windows.Forms.Timer;

namespace FenviVio
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Used for every number sent to mpv or stored in settings, so the decimal separator is
        /// always a dot whatever the user's locale: 1.5 is written as "1.5", never "1,5".
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Speed steps for the speed menu and for StepSpeed. Index 3 (1.0) is the fallback when the
        /// current speed is not one of these steps.
        /// </summary>
        private static readonly double[] Speeds = { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 };

        /// <summary>
        /// Lowercase extensions without the dot. They build the open-dialog filter and choose which
        /// files are taken from a dropped folder, where each name's extension is lowercased before
        /// the comparison.
        /// </summary>
        private static readonly string[] MediaExt =
        {
            "mov","mp4","m4v","mkv","avi","mxf","webm","wmv","flv","mpg","mpeg","ts","mts","m2ts",
            "3gp","ogv","dv","y4m","gif","r3d","mp3","wav","aif","aiff","flac","ogg","m4a","aac",
            "wma","opus","ac3"
        };

        /// <summary>
        /// Maps mpv key names to Dispatch action names. WriteInputConf turns each pair into a line
        /// that sends "script-message dt-key &lt;action&gt;". Uppercase letters such as "I" stand
        /// for the shifted keys, which matches the Shift cases in KeyToAction. The two tables serve
        /// the two input paths, so a shortcut must be added to both to work whichever window has
        /// focus.
        /// </summary>
        private static readonly Dictionary<string, string> MpvKeys = new Dictionary<string, string>
        {
            ["SPACE"] = "toggle", ["k"] = "toggle",
            ["LEFT"] = "back5", ["RIGHT"] = "fwd5", ["Shift+LEFT"] = "back1", ["Shift+RIGHT"] = "fwd1",
            ["j"] = "back10", [","] = "frame-back", ["."] = "frame-fwd",
            ["UP"] = "vol-up", ["DOWN"] = "vol-down", ["m"] = "mute",
            ["f"] = "fullscreen", ["ENTER"] = "fullscreen", ["ESC"] = "escape",
            ["HOME"] = "start", ["END"] = "end", ["["] = "slower", ["]"] = "faster",
            ["o"] = "open", ["i"] = "info", ["TAB"] = "playlist",
            ["e"] = "export", ["n"] = "next", ["p"] = "prev", ["l"] = "loop",
            ["t"] = "theme", ["b"] = "boost",
            ["0"] = "pct0", ["1"] = "pct1", ["2"] = "pct2", ["3"] = "pct3", ["4"] = "pct4",
            ["5"] = "pct5", ["6"] = "pct6", ["7"] = "pct7", ["8"] = "pct8", ["9"] = "pct9",
            ["F1"] = "about", ["I"] = "mark-in", ["O"] = "mark-out", ["X"] = "mark-clear",
        };

        // ---------------------------------------------------------------------
        // Widgets
        // ---------------------------------------------------------------------
        private readonly ThemedPanel _stage;
        /// <summary>
        /// Its window handle is passed to mpv as the "wid" option, so mpv renders the video inside
        /// this panel.
        /// </summary>
        private readonly Panel _video;
        /// <summary>
        /// Lies over the video. It shows the welcome screen before anything loads, and the audio
        /// view when the loaded file has no video track.
        /// </summary>
        private readonly HomePanel _home;
        private readonly SidePanel _side;
        private readonly ThemedPanel _bar;
        private readonly SeekBar _seek;
        private readonly ThemedPanel _row;
        private readonly IconButton _btnPrev, _btnFrameBack, _btnPlay, _btnFrameFwd, _btnNext;
        private readonly FlatLabel _lblTime, _lblFrame;
        private readonly IconButton _btnMute;
        private readonly VolumeSlider _vol;
        private readonly IconButton _btnLoop, _btnInfo, _btnList, _btnExport, _btnOpen, _btnTheme, _btnFull;
        private readonly IconButton _btnBoost;
        private readonly FlatLabel _lblSpeed;
        private readonly ContextMenuStrip _speedMenu;
        private readonly ToolTip _tips;
        private readonly SysTimer _idleTimer;               // ocultar controles en pantalla completa
        private readonly SysTimer _clickTimer;              // clic simple con retardo (doble clic = pantalla completa)
        /// <summary>
        /// Time of the last double-click. OnClientMessage ignores single clicks for 400 ms after
        /// it, so the second click of a double-click does not also start the pause timer.
        /// </summary>
        private DateTime _lastDbl = DateTime.MinValue;

        // ---------------------------------------------------------------------
        // Estado
        // ---------------------------------------------------------------------
        private Mpv _mpv;
        private readonly List<string> _playlist = new List<string>();
        /// <summary>
        /// -1 means no playlist item is selected, and Current then returns null.
        /// </summary>
        private int _index = -1;

        private double _time, _duration;               // segundos
        private double _speed = 1.0;
        private double _volume = 100.0;
        /// <summary>
        /// _paused starts true so the play glyph shows before any file is open. _loaded stays false
        /// from PlayIndex until mpv raises FileLoaded.
        /// </summary>
        private bool _muted, _paused = true, _eof, _loop, _loaded, _hasVideo;
        private bool _boost;
        /// <summary>
        /// An mpv audio-filter string. It is applied at start-up through the "af" option, and
        /// Dispatch("boost") replaces the whole "af" value with either this string or an empty one.
        /// </summary>
        private const string BoostFilter = "@dtboost:lavfi=[dynaudnorm=f=150:g=15:p=0.95:m=10]";
        /// <summary>
        /// -1 and 0 mean unknown. With a frame count of 0, TotalFrames falls back to duration ×
        /// fps.
        /// </summary>
        private long _frame = -1, _frameCount;
        private double _fps;                           // fotogramas por segundo del vídeo actual
        /// <summary>
        /// Null when MovTimecode.Read finds no timecode. In that case the frame label counts
        /// timecode from zero.
        /// </summary>
        private MovTimecode.Result _tc;                // timecode embebido (mov o mxf), si lo hay

        private bool _fullscreen;
        private FormWindowState _prevState;
        /// <summary>
        /// Window state and bounds saved when entering fullscreen and restored when leaving it.
        /// </summary>
        private Rectangle _prevBounds;
        private Point _lastMouse;
        private DateTime _lastMove = DateTime.Now;
        /// <summary>
        /// Files given at launch. They are kept until OnLoad because PlayIndex does nothing while
        /// _mpv is null.
        /// </summary>
        private readonly List<string> _startupFiles;
        /// <summary>
        /// Stops ApplyLicense from opening a second trial dialog while one is already showing, for
        /// example if StoreLicense.Changed fires during the modal loop.
        /// </summary>
        private bool _trialDialogOpen;

        public MainForm(List<string> files)
        {
            _startupFiles = files;

            Ui.Init();
            // Any stored theme value other than "light", including a missing one, gives the dark
            // theme.
            Theme.Set(Settings.Get("theme", "dark") != "light");
            // The saved volume is clamped to 0–200, so "250" becomes 200. A value that does not
            // parse leaves the default of 100.
            if (double.TryParse(Settings.Get("volume", "100"), NumberStyles.Float, Inv, out var sv))
                _volume = Math.Max(0, Math.Min(200, sv));
            _boost = Settings.Get("boost", "0") == "1";

            Text = "FenviVio";
            Icon = LoadIcon();
            // Automatic scaling is off. Every size is scaled by hand through Ui.S.
            AutoScaleMode = AutoScaleMode.None;
            MinimumSize = new Size(Ui.S(680), Ui.S(440));
            Size = new Size(Ui.S(1280), Ui.S(780));
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            AllowDrop = true;
            BackColor = Theme.Bg;
            Font = Ui.Body;

            _tips = new ToolTip { InitialDelay = 500, ReshowDelay = 100 };

            // --- Escenario: el vídeo, el inicio o el visualizador de audio se conmutan dentro
            _stage = new ThemedPanel { Dock = DockStyle.Fill, BackSource = () => Color.Black };
            _stage.RefreshTheme();

            _video = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            // Clicks on the panel itself go through the same handler as mpv's click messages, so
            // both sources share the single-click delay and the double-click-to-fullscreen rule.
            _video.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) OnClientMessage(new[] { "dt-click" }); };
            _video.MouseDoubleClick += (s, e) => { if (e.Button == MouseButtons.Left) OnClientMessage(new[] { "dt-dblclick" }); };

            _home = new HomePanel { Dock = DockStyle.Fill };
            _home.OpenClicked += (s, e) => OpenDialog();
            _home.AboutClicked += (s, e) => Dispatch("about");
            _home.BuyClicked += async (s, e) =>
            {
                if (await StoreLicense.PurchaseAsync(Handle)) Osd("¡Gracias por comprar FenviVio!");
            };
            // Marshals ApplyLicense onto the UI thread. The IsHandleCreated check is needed
            // because BeginInvoke throws when the form has no window handle yet.
            StoreLicense.Changed += () => { if (IsHandleCreated) BeginInvoke(new Action(ApplyLicense)); };
            // The home panel forwards clicks only in audio mode, so clicking the welcome screen
            // does not toggle playback.
            _home.MouseDoubleClick += (s, e) => { if (_home.AudioMode) OnClientMessage(new[] { "dt-dblclick" }); };
            _home.MouseClick += (s, e) => { if (_home.AudioMode && e.Button == MouseButtons.Left) OnClientMessage(new[] { "dt-click" }); };

            _stage.Controls.Add(_video);
            _stage.Controls.Add(_home);
            _home.BringToFront();

            _side = new SidePanel { Dock = DockStyle.Right, Visible = false };
            // Files added from the side panel start playing only when nothing is selected.
            // Otherwise they are just appended to the playlist.
            _side.AddButton.Click += (s, e) => OpenDialog(_index < 0);
            _side.ClearButton.Click += (s, e) => ClearPlaylist();
            _side.List.PlayRequested += i => PlayIndex(i);
            _side.List.RemoveRequested += RemoveAt;

            // --- Barra de controles inferior
            _bar = new ThemedPanel { Dock = DockStyle.Bottom, Height = Ui.S(74), TopLine = true };

            _seek = new SeekBar { Dock = DockStyle.Top };
            // The hover text adds a 1-based frame number. At t = 2.5 s and 24 fps,
            // Floor(60.000001) + 1 gives "F61". The 1e-6 term keeps a time that falls exactly on a
            // frame boundary from dropping to the previous frame through rounding error.
            _seek.HoverText = t => _fps > 0 && _hasVideo
                ? $"{FormatTime(t)}  ·  F{Math.Floor(t * _fps + 1e-6) + 1:0}"
                : FormatTime(t);
            // While dragging (final is false) the seek goes to keyframes for speed. On release it
            // does an exact seek.
            _seek.Seek += (t, final) => Command("seek", t.ToString("0.000", Inv), final ? "absolute+exact" : "absolute+keyframes");

            _row = new ThemedPanel { Dock = DockStyle.Fill };
            _bar.Controls.Add(_row);
            // WinForms lays out docked controls from the end of the collection backwards, so the
            // Top seek bar takes its strip first and the Fill row gets what is left.
            _bar.Controls.Add(_seek);
            _bar.Padding = new Padding(Ui.S(6), Ui.S(4), Ui.S(6), Ui.S(4));

            // PlayIndex ignores out-of-range indices. UpdateButtons also disables these buttons at
            // the ends of the playlist.
            _btnPrev = Btn(Glyph.Previous, "Anterior (P)", () => PlayIndex(_index - 1), 36);
            _btnFrameBack = Btn(Glyph.StepBack, "Fotograma anterior ( , )", () => Dispatch("frame-back"), 36);
            _btnPlay = Btn(Glyph.Play, "Reproducir / Pausa (Espacio)", TogglePlay, 44);
            _btnPlay.Accent = true;
            _btnFrameFwd = Btn(Glyph.StepForward, "Fotograma siguiente ( . )", () => Dispatch("frame-fwd"), 36);
            _btnNext = Btn(Glyph.Next, "Siguiente (N)", () => PlayIndex(_index + 1), 36);

            _lblTime = new FlatLabel(Ui.Mono, false);
            _lblFrame = new FlatLabel(Ui.Mono, true);
            _tips.SetToolTip(_lblFrame, "Fotograma actual / total  ·  Timecode");

            _btnMute = Btn(Glyph.Volume, "Silenciar (M)", () => Dispatch("mute"), 36);
            _vol = new VolumeSlider { Value = _volume };
            // Dragging the slider sends the volume to mpv and unmutes if muted. _volume is updated
            // at once and again when mpv reports the "volume" property.
            _vol.ValueChanged += val => { _volume = val; Set("volume", val.ToString("0", Inv)); if (_muted) Set("mute", "no"); };
            _tips.SetToolTip(_vol, "Volumen (↑ ↓, rueda del ratón). La marca es el 100 % (volumen original); a la derecha se amplifica hasta 200 %");
            _btnBoost = Btn("\uE9E9", "Realzar audio bajo (B)", () => Dispatch("boost"), 36);

            _lblSpeed = new FlatLabel(Ui.BodyBold, false) { Highlight = true, Cursor = Cursors.Hand };
            _lblSpeed.SetText("1×");
            _tips.SetToolTip(_lblSpeed, "Velocidad ( [ ] )");
            _speedMenu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), ShowImageMargin = true, Font = Ui.Body };
            foreach (var sp in Speeds)
            {
                // The Tag holds the speed value read back on click. With the "0.##" format, 0.25
                // shows as "0.25×" and 1.0 shows as "1×".
                var it = new ToolStripMenuItem(sp.ToString("0.##", Inv) + "×") { Tag = sp };
                it.Click += (s, e) => SetSpeed((double)((ToolStripMenuItem)s).Tag);
                _speedMenu.Items.Add(it);
            }
            _lblSpeed.Click += (s, e) =>
            {
                // Ticks the item that matches the current speed, within a 0.001 tolerance for
                // floating-point error.
                foreach (ToolStripMenuItem it in _speedMenu.Items) it.Checked = Math.Abs((double)it.Tag - _speed) < 0.001;
                // The negative Y offset opens the menu above the label, because the bar sits at
                // the bottom of the window.
                _speedMenu.Show(_lblSpeed, new Point(0, -_speedMenu.PreferredSize.Height));
            };

            _btnLoop = Btn(Glyph.Loop, "Repetir (L)", () => Dispatch("loop"), 36);
            _btnInfo = Btn(Glyph.Info, "Información del archivo (I)", () => Dispatch("info"), 36);
            _btnList = Btn(Glyph.List, "Lista de reproducción (Tab)", () => Dispatch("playlist"), 36);
            _btnExport = Btn(Glyph.Save, "Exportar: MP4 o secuencia de imágenes (E)", () => Dispatch("export"), 36);
            _btnOpen = Btn(Glyph.Open, "Abrir (O)", () => OpenDialog(true), 36);
            _btnTheme = Btn(Theme.Dark ? Glyph.Sun : Glyph.Moon, "Tema claro / oscuro (T)", () => Dispatch("theme"), 36);
            _btnFull = Btn(Glyph.FullScreen, "Pantalla completa (F)", ToggleFullscreen, 36);

            _row.Controls.AddRange(new Control[]
            {
                _btnPrev, _btnFrameBack, _btnPlay, _btnFrameFwd, _btnNext,
                _lblTime, _lblFrame, _btnMute, _vol, _btnBoost, _lblSpeed, _btnLoop, _btnInfo, _btnList,
                _btnExport, _btnOpen, _btnTheme, _btnFull
            });
            // Positions are computed by hand in LayoutRow on every layout pass of the row, not by
            // docking.
            _row.Layout += (s, e) => LayoutRow();

            // --- Añadir al formulario (orden: la más al fondo primero)
            Controls.Add(_stage);
            Controls.Add(_side);
            Controls.Add(_bar);
            // Brought to the front so it is laid out last, and its Fill takes only the space left
            // by the bottom bar and the side panel.
            _stage.BringToFront();

            // Attaches the drop handlers recursively to the form and every child control that
            // exists at this point.
            HookDrop(this);

            // The interval is the system double-click time. A single click toggles playback only
            // if no double-click arrives within that window.
            _clickTimer = new SysTimer { Interval = SystemInformation.DoubleClickTime };
            _clickTimer.Tick += (s, e) => { _clickTimer.Stop(); TogglePlay(); };

            // Polls every 200 ms. CheckIdle uses it to hide the control bar in fullscreen.
            _idleTimer = new SysTimer { Interval = 200 };
            _idleTimer.Tick += (s, e) => CheckIdle();
            _idleTimer.Start();

            Theme.Changed += OnThemeChanged;
            // Runs before mpv exists to show the initial labels and glyphs. Any Command or Set
            // reached from here does nothing.
            UpdateTimeUi();
            UpdateButtons();
        }

        private IconButton Btn(string glyph, string tip, Action click, int size = 36)
        {
            var b = new IconButton(glyph, size);
            b.Click += (s, e) => click();
            _tips.SetToolTip(b, tip);
            return b;
        }

        /// <summary>Icono de la aplicación, incrustado como recurso app.ico; si no se puede cargar, null.</summary>
        private static Icon LoadIcon()
        {
            // Any failure to read the embedded resource gives a null icon instead of an exception.
            try
            {
                using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico"))
                    return s != null ? new Icon(s) : null;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------------
        // Layout de la fila de controles
        // ---------------------------------------------------------------------
        private void LayoutRow()
        {
            // The left group is placed left to right. The right group is placed right to left,
            // starting with the fullscreen button. The frame label goes into the gap between the
            // two groups.
            int h = _row.ClientSize.Height;
            int x = Ui.S(2), gap = Ui.S(2);
            // Hidden controls are skipped without moving x. `extra` adds more space after a
            // control to separate groups.
            void Put(Control c, int extra = 0)
            {
                if (!c.Visible) return;
                c.Location = new Point(x, (h - c.Height) / 2);
                x += c.Width + gap + extra;
            }
            Put(_btnPrev);
            Put(_btnFrameBack);
            Put(_btnPlay);
            Put(_btnFrameFwd);
            Put(_btnNext, Ui.S(10));
            Put(_lblTime, Ui.S(10));

            int left = x;

            int right = _row.ClientSize.Width - Ui.S(2);
            // Controls here get a position even when hidden, so the slider's space stays reserved.
            // Extra spacing of 4 follows the speed label and the loop button.
            foreach (var c in new Control[] { _btnFull, _btnTheme, _btnOpen, _btnExport, _btnList, _btnInfo, _btnLoop, _lblSpeed, _btnBoost, _vol, _btnMute })
            {
                right -= c.Width;
                c.Location = new Point(right, (h - c.Height) / 2);
                right -= gap + ((c == _lblSpeed || c == _btnLoop) ? Ui.S(4) : 0);
            }
            // The slider is hidden when the row is 900 scaled pixels wide or less. The mute button
            // then moves to the slider's right edge so no empty gap shows beside the boost button.
            _vol.Visible = _row.ClientSize.Width > Ui.S(900);
            if (!_vol.Visible) _btnMute.Left = _vol.Right - _btnMute.Width;
            // The frame label is shown only if its right edge stays at least 12 scaled pixels left
            // of the slider, or of the mute button when the slider is hidden.
            _lblFrame.Visible = left + _lblFrame.Width < (_vol.Visible ? _vol.Left - Ui.S(12) : _btnMute.Left - Ui.S(12));
            _lblFrame.Location = new Point(left, (h - _lblFrame.Height) / 2);
        }

        // ---------------------------------------------------------------------
        // Ventana y motor
        // ---------------------------------------------------------------------
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar is styled here because it needs a window handle.
            Theme.ApplyTitleBar(this);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Refreshes the license status after the window is visible, so any dialog that follows
            // has a visible owner.
            await StoreLicense.RefreshAsync(Handle);   // estado de la licencia y precio actual
            ApplyLicense();
        }

        /// <summary>Aplica el estado de la licencia: muestra el aviso de fase de prueba o, al terminar, el
        /// diálogo de compra (la reproducción se pausa hasta comprar o cerrar el reproductor).</summary>
        private void ApplyLicense()
        {
            switch (StoreLicense.Current)
            {
                case StoreLicense.State.Trial:
                {
                    int d = StoreLicense.DaysLeft;
                    // The singular text is used when one day or fewer remain.
                    _home.SetTrial((d <= 1 ? "Prueba gratis: queda 1 día" : $"Prueba gratis: quedan {d} días") + "  ·  Comprar");
                    break;
                }
                case StoreLicense.State.Expired:
                    _home.SetTrial(null);
                    if (_trialDialogOpen) break;
                    _trialDialogOpen = true;
                    // Pauses any playback while the trial dialog is open. A failing command is
                    // ignored.
                    try { Command("set", "pause", "yes"); } catch { }
                    using (var dlg = new TrialDialog())
                    {
                        dlg.ShowDialog(this);
                        _trialDialogOpen = false;
                        // If nothing was bought, the window closes and the thank-you message is
                        // skipped.
                        if (!dlg.Purchased) { Close(); return; }
                    }
                    Osd("¡Gracias por comprar FenviVio!");
                    break;
                default:
                    _home.SetTrial(null);
                    break;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // If mpv cannot start, the user sees the error and the window closes before any
            // startup file is touched.
            try { InitMpv(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se ha podido iniciar el motor de vídeo:\n" + ex.Message,
                    "FenviVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            // Startup files are queued only now, because PlayIndex needs _mpv.
            if (_startupFiles.Count > 0) AddFiles(_startupFiles, play: true);
        }

        private void InitMpv()
        {
            // Created with the synchronization context current during OnLoad, which is the UI
            // thread's, so mpv events can be posted back to it.
            _mpv = new Mpv(SynchronizationContext.Current);
            var mpv = _mpv;
            // Reading _video.Handle creates the panel's window if needed. mpv renders into that
            // window.
            mpv.SetOption("wid", _video.Handle.ToInt64().ToString(Inv));
            mpv.SetOption("terminal", "no");
            // Sólo para diagnóstico (FENVIVIO_LOG=ruta).
            var log = Environment.GetEnvironmentVariable("FENVIVIO_LOG");
            if (!string.IsNullOrEmpty(log)) mpv.SetOption("log-file", log);
            // idle keeps mpv running with no file loaded, and force-window keeps its output
            // window. keep-open stops on the last frame instead of unloading the file, which sets
            // eof-reached; OnProperty relies on that to move to the next item.
            mpv.SetOption("idle", "yes");
            mpv.SetOption("force-window", "yes");
            mpv.SetOption("keep-open", "yes");
            mpv.SetOption("hwdec", "auto-safe");
            // Precise seeking, so relative seeks and frame jumps land on the requested time
            // instead of the nearest keyframe.
            mpv.SetOption("hr-seek", "yes");
            mpv.SetOption("osc", "no");                 // sin scripts ni OSC de mpv: la interfaz es propia en C#
            mpv.SetOption("ytdl", "no");
            mpv.SetOption("load-scripts", "no");
            // Each built-in mpv script is turned off one by one, on top of load-scripts=no.
            foreach (var script in new[] { "load-stats-overlay", "load-console", "load-select",
                                           "load-commands", "load-positioning", "load-auto-profiles" })
                mpv.SetOption(script, "no");
            // input.conf con las teclas imprescindibles y los clics - sin predefinidos de mpv
            mpv.SetOption("input-cursor-passthrough", "yes");
            mpv.SetOption("config", "no");              // ignorar la configuración de usuario de mpv
            mpv.SetOption("drag-and-drop", "no");       // el arrastre se gestiona desde .NET
            mpv.SetOption("input-default-bindings", "no");
            mpv.SetOption("input-builtin-bindings", "no");
            mpv.SetOption("input-vo-keyboard", "yes");  // captura de teclas en la ventana de vídeo
            mpv.SetOption("input-cursor", "yes");       // clics del ratón en la ventana de vídeo
            // Points mpv at the input.conf generated by WriteInputConf, which is rewritten on
            // every start.
            mpv.SetOption("input-conf", WriteInputConf());
            mpv.SetOption("cursor-autohide", "no");     // lo gestiona FenviVio
            mpv.SetOption("background-color", "#000000");
            mpv.SetOption("volume", _volume.ToString("0", Inv));
            mpv.SetOption("volume-max", "200");          // el 100 % es el volumen original del archivo
            // Restores the saved audio boost when the engine starts.
            if (_boost) mpv.SetOption("af", BoostFilter);
            mpv.SetOption("screenshot-directory", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            mpv.SetOption("osd-font", "Segoe UI Semibold");
            mpv.SetOption("osd-font-size", "30");
            mpv.SetOption("osd-color", "#FFFFFF");
            mpv.SetOption("osd-border-color", "#B0000000");
            mpv.SetOption("osd-border-size", "1.6");
            mpv.SetOption("osd-margin-x", "28");
            mpv.SetOption("osd-margin-y", "22");
            mpv.SetOption("osd-bar", "no");
            mpv.SetOption("osd-duration", "1100");

            // These handlers feed every mpv notification into the form. The options above are set
            // before Initialize, as mpv needs for many of them.
            mpv.PropertyChanged += OnProperty;
            mpv.FileLoaded += OnFileLoaded;
            mpv.VideoReconfig += RefreshInfo;
            mpv.EndFile += OnEndFile;
            mpv.ClientMessage += OnClientMessage;
            mpv.Initialize();

            // Each observed property comes back through OnProperty. The format chosen here sets
            // the boxed type (double, bool or long) that OnProperty pattern-matches.
            mpv.Observe("time-pos", Mpv.FormatDouble);
            mpv.Observe("duration", Mpv.FormatDouble);
            mpv.Observe("pause", Mpv.FormatFlag);
            mpv.Observe("eof-reached", Mpv.FormatFlag);
            mpv.Observe("volume", Mpv.FormatDouble);
            mpv.Observe("mute", Mpv.FormatFlag);
            mpv.Observe("speed", Mpv.FormatDouble);
            mpv.Observe("estimated-frame-number", Mpv.FormatInt64);
            mpv.Observe("estimated-frame-count", Mpv.FormatInt64);
            mpv.Observe("container-fps", Mpv.FormatDouble);
        }

        /// <summary>Escribe los atajos y los clics en un archivo input.conf. Cada uno envía un
        /// script-message que FenviVio atiende con su propia lógica.</summary>
        private static string WriteInputConf()
        {
            // Mouse bindings are fixed here. The wheel maps to the same volume actions as the
            // arrow keys.
            var lines = new List<string>
            {
                "MBTN_LEFT script-message dt-click",
                "MBTN_LEFT_DBL script-message dt-dblclick",
                "WHEEL_UP script-message dt-key vol-up",
                "WHEEL_DOWN script-message dt-key vol-down",
            };
            foreach (var kv in MpvKeys) lines.Add(kv.Key + " script-message dt-key " + kv.Value);

            // Stored under the user's local application data. CreateDirectory does nothing if the
            // folder already exists.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviVio");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "input.conf");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// The null-conditional call makes commands a silent no-op before mpv is created and after
        /// the form starts closing.
        /// </summary>
        private void Command(params string[] args) => _mpv?.Command(args);
        private void Set(string name, string value) => _mpv?.Set(name, value);

        /// <summary>
        /// Shows the text for 1100 ms, the same as the osd-duration option.
        /// </summary>
        private void Osd(string text) => Command("show-text", text, "1100");

        // ---------------------------------------------------------------------
        // Eventos de mpv (llegan ya en el hilo de la interfaz)
        // ---------------------------------------------------------------------
        private void OnProperty(string name, object v)
        {
            switch (name)
            {
                // A value that is not a double, such as an unavailable property, resets the field
                // to 0, or -1 for the frame number.
                case "time-pos": _time = v is double d ? d : 0; UpdateTimeUi(); break;
                case "duration": _duration = v is double d2 ? d2 : 0; UpdateTimeUi(); break;
                case "estimated-frame-number": _frame = v is long l ? l : -1; UpdateTimeUi(); break;
                case "estimated-frame-count": _frameCount = v is long l2 ? l2 : 0; UpdateTimeUi(); break;
                case "container-fps": _fps = v is double d4 ? d4 : 0; UpdateTimeUi(); break;
                // Only a boxed true counts as paused or muted. Any other value counts as false.
                case "pause": _paused = v is true; UpdateButtons(); break;
                case "mute": _muted = v is true; UpdateButtons(); break;
                // The volume is taken only when mpv sends a number, and the slider is moved to
                // match.
                case "volume": if (v is double d5) { _volume = d5; _vol.Value = d5; } break;
                case "speed": if (v is double d6) { _speed = d6; _lblSpeed.SetText(d6.ToString("0.##", Inv) + "×"); } break;
                case "eof-reached":
                    _eof = v is true;
                    // Moves to the next item when playback reaches the end, loop is off, and the
                    // current item is not the last. At index 1 of 3 it plays index 2. At the last
                    // item it stays on the final frame.
                    if (_eof && !_loop && _index >= 0 && _index < _playlist.Count - 1)
                        PlayIndex(_index + 1);
                    UpdateButtons();
                    break;
            }
        }

        private void OnFileLoaded()
        {
            _loaded = true;
            // mpv reports "vid" as "no", or gives no value, when there is no video track. The home
            // panel then shows the audio view with the file name.
            _hasVideo = (_mpv.Get("vid") ?? "no") != "no";
            if (_hasVideo) _home.Visible = false;
            else
            {
                _home.ShowAudio(Path.GetFileName(Current));
                _home.Visible = true;
            }
            RefreshInfo();
            UpdateButtons();
        }

        public static string FormatTime(double s)
        {
            // NaN, infinity and negative values show as zero. Seconds are floored, so 59.9 shows
            // "00:59". Hours appear only from one hour up: 3725 gives "1:02:05".
            if (double.IsNaN(s) || double.IsInfinity(s) || s < 0) s = 0;
            var ts = TimeSpan.FromSeconds(Math.Floor(s));
            return ts.Hours > 0
                ? $"{ts.Hours}:{ts.Minutes:00}:{ts.Seconds:00}"
                : $"{ts.Minutes:00}:{ts.Seconds:00}";
        }

        private void UpdateTimeUi()
        {
            _seek.SetState(_time, _duration);
            _lblTime.SetText(FormatTime(_time) + "  /  " + FormatTime(_duration));

            // The frame label needs a loaded video with a known frame rate. Otherwise it is
            // blanked.
            if (_loaded && _hasVideo && _fps > 0)
            {
                long total = TotalFrames;
                // The 0.01 nudge absorbs rounding just below a frame boundary. The result is
                // clamped to the last frame and shown 1-based: at 10.0 s and 25 fps, cur is 250
                // and the label reads "Fotograma 251 / …".
                long cur = (long)Math.Floor(_time * _fps + 0.01);
                if (total > 0) cur = Math.Min(cur, total - 1);
                // An embedded timecode starts at its own start frame and uses its own rate and
                // drop-frame flag. Without one, the timecode counts from zero at the rounded fps,
                // so 29.97 uses 30.
                string tc = _tc != null ? MovTimecode.Format(_tc.StartFrame + cur, _tc.Fps, _tc.DropFrame)
                                        : MovTimecode.Format(cur, (int)Math.Round(_fps));
                _lblFrame.SetText($"Fotograma {cur + 1} / {total}    {tc}");
            }
            else _lblFrame.SetText("");
        }

        private void UpdateButtons()
        {
            // Shows play whenever nothing is loaded, even if mpv is not paused.
            _btnPlay.Glyph = _paused || !_loaded ? Glyph.Play : Glyph.Pause;
            // A volume of 0 shows the mute glyph even when mute is off.
            _btnMute.Glyph = _muted || _volume <= 0 ? Glyph.Mute : Glyph.Volume;
            _btnLoop.Toggled = _loop;
            _btnBoost.Toggled = _boost;
            _btnInfo.Toggled = _side.Visible && _side.Current == SidePanel.Mode.Info;
            _btnList.Toggled = _side.Visible && _side.Current == SidePanel.Mode.Playlist;
            _btnPrev.Enabled = _index > 0;
            _btnNext.Enabled = _index >= 0 && _index < _playlist.Count - 1;
            // Frame stepping and export need a loaded file.
            _btnFrameBack.Enabled = _btnFrameFwd.Enabled = _btnExport.Enabled = _loaded;
            _btnFull.Glyph = _fullscreen ? Glyph.ExitFullScreen : Glyph.FullScreen;
            _btnTheme.Glyph = Theme.Dark ? Glyph.Sun : Glyph.Moon;
        }

        private void RefreshInfo()
        {
            // With no engine or no current item, the info panel is emptied.
            if (_mpv == null || Current == null)
            {
                _side.Info.SetRows(Array.Empty<(string, string)>());
                return;
            }
            // G returns null for properties mpv cannot give. Some rows below check for that, and
            // others pass the null on as the value.
            string G(string p) => _mpv.Get(p);
            var rows = new List<(string, string)>();

            var fi = new FileInfo(Current);
            // Rows with a null value are the section titles ("Archivo", "Vídeo", "Audio"). Rows
            // with a value are fields under the last title.
            rows.Add(("Archivo", null));
            rows.Add(("Nombre", fi.Name));
            rows.Add(("Carpeta", fi.DirectoryName));
            rows.Add(("Formato", FriendlyFormat(G("file-format"), fi.Extension)));
            rows.Add(("Tamaño", FormatBytes(fi.Exists ? fi.Length : 0)));
            // Prefers mpv's duration property and falls back to _duration when it does not parse
            // or is not positive.
            double.TryParse(G("duration"), NumberStyles.Float, Inv, out var dur);
            rows.Add(("Duración", FormatTime(dur > 0 ? dur : _duration)));

            if (_hasVideo)
            {
                rows.Add(("Vídeo", null));
                rows.Add(("Códec", G("video-codec") ?? G("video-format")));
                var w = G("video-params/w"); var h = G("video-params/h");
                if (w != null) rows.Add(("Resolución", w + " × " + h));
                if (double.TryParse(G("container-fps"), NumberStyles.Float, Inv, out var fps))
                    rows.Add(("FPS", fps.ToString("0.###", Inv)));
                if (_frameCount > 0) rows.Add(("Fotogramas", _frameCount.ToString(Inv)));
                rows.Add(("Píxel", G("video-params/hw-pixelformat") ?? G("video-params/pixelformat")));
                rows.Add(("Color", G("video-params/colormatrix")));
                if (_tc != null) rows.Add(("Timecode", MovTimecode.Format(_tc.StartFrame, _tc.Fps, _tc.DropFrame)));
                string hw = G("hwdec-current");
                rows.Add(("Decodificación", string.IsNullOrEmpty(hw) || hw == "no" ? "Software (CPU)" : "Hardware (" + hw + ")"));
            }
            var ac = G("audio-codec");
            if (ac != null)
            {
                rows.Add(("Audio", null));
                rows.Add(("Códec", ac));
                // Despite its name, `ch` holds the sample rate.
                var ch = G("audio-params/samplerate");
                if (ch != null) rows.Add(("Muestreo", ch + " Hz"));
                rows.Add(("Canales", G("audio-params/channel-count")));
            }
            _side.Info.SetRows(rows);
        }

        private static string FriendlyFormat(string demuxer, string ext)
        {
            // mpv can report several demuxer names separated by commas, so only the first is used.
            // Unknown names are shown as they are. "mov,mp4" with ".mp4" gives "MP4  (QuickTime /
            // MPEG-4)". With no extension, only the family name is returned.
            var d = (demuxer ?? "").Split(',')[0];
            string fam = new Dictionary<string, string>
            {
                ["mov"] = "QuickTime / MPEG-4", ["matroska"] = "Matroska / WebM", ["avi"] = "AVI",
                ["mxf"] = "MXF", ["wav"] = "WAV", ["aiff"] = "AIFF", ["mp3"] = "MP3", ["flac"] = "FLAC",
                ["ogg"] = "Ogg", ["asf"] = "Windows Media", ["mpegts"] = "MPEG-TS", ["mpeg"] = "MPEG-PS",
                ["flv"] = "Flash Video", ["gif"] = "GIF"
            }.TryGetValue(d, out var f) ? f : d;
            var e = (ext ?? "").TrimStart('.').ToUpperInvariant();
            return string.IsNullOrEmpty(e) ? fam : e + "  (" + fam + ")";
        }

        private static string FormatBytes(long n)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = n;
            int i = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB. 500 gives "500 B",
            // 1536 gives "1.5 KB", and bytes are shown without a decimal.
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.0", Inv) + " " + u[i];
        }

        private void OnEndFile(int reason, int error)
        {
            // 4 is mpv's end-file reason for an error. Every other reason, such as a normal end or
            // a stop, is ignored here.
            const int REASON_ERROR = 4;
            if (reason == REASON_ERROR)
            {
                var name = Path.GetFileName(Current ?? "");
                MessageBox.Show(this,
                    "No se ha podido reproducir «" + name + "».\n\n" + Mpv.ErrorString(error) +
                    "\n\nPuede que el archivo esté dañado o no sea un archivo multimedia.",
                    "FenviVio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // If the file failed before it ever loaded, the welcome screen returns so the
                // stage is not left black.
                if (!_loaded) { _home.ShowWelcome(); _home.Visible = true; }
            }
        }

        // ---------------------------------------------------------------------
        // Entrada de teclado y ratón desde la ventana de vídeo
        // ---------------------------------------------------------------------
        private void OnClientMessage(string[] args)
        {
            // An empty message is ignored.
            if (args.Length == 0) return;
            switch (args[0])
            {
                case "dt-key":
                    if (args.Length > 1) Dispatch(args[1]);
                    break;
                case "dt-click":
                    // Con retardo: si llega el segundo clic del doble clic, no debe contar también como pausa.
                    if ((DateTime.Now - _lastDbl).TotalMilliseconds >= 400)
                    {
                        _clickTimer.Stop();
                        _clickTimer.Start();
                    }
                    break;
                case "dt-dblclick":
                    // Stops any single click that is still waiting, so a double-click only toggles
                    // fullscreen and never pauses.
                    _lastDbl = DateTime.Now;
                    _clickTimer.Stop();
                    ToggleFullscreen();
                    break;
            }
        }

        private void Dispatch(string action)
        {
            switch (action)
            {
                case "toggle": TogglePlay(); break;
                case "back5": SeekRel(-5); break;
                case "fwd5": SeekRel(5); break;
                case "back1": SeekRel(-1); break;
                case "fwd1": SeekRel(1); break;
                case "back10": SeekRel(-10); break;
                // Frame stepping is sent only when a file is loaded.
                case "frame-fwd": if (_loaded) Command("frame-step"); break;
                case "frame-back": if (_loaded) Command("frame-back-step"); break;
                case "vol-up": SetVolume(_volume + 5); break;
                case "vol-down": SetVolume(_volume - 5); break;
                // _muted still holds the old state here, because the new one arrives later through
                // OnProperty, so the message describes the state being switched to.
                case "mute": Set("mute", _muted ? "no" : "yes"); Osd(_muted ? $"Volumen {_volume:0} %" : "Silenciado"); break;
                case "fullscreen": ToggleFullscreen(); break;
                // Escape leaves fullscreen first. Outside fullscreen it closes the side panel.
                case "escape": if (_fullscreen) ToggleFullscreen(); else { _side.Visible = false; UpdateButtons(); } break;
                case "start": if (_loaded) Command("seek", "0", "absolute+exact"); break;
                // Seeks to 100 percent, which leaves the last frame showing because keep-open is
                // on.
                case "end": if (_loaded) Command("seek", "100", "absolute-percent+exact"); break;
                case "slower": StepSpeed(-1); break;
                case "faster": StepSpeed(1); break;
                case "open": OpenDialog(); break;
                case "info": ToggleSide(SidePanel.Mode.Info); break;
                case "playlist": ToggleSide(SidePanel.Mode.Playlist); break;
                case "export": Export(); break;
                case "mark-in": SetMark(true); break;
                case "mark-out": SetMark(false); break;
                case "mark-clear": ClearMarks(true); break;
                case "next": PlayIndex(_index + 1); break;
                case "prev": PlayIndex(_index - 1); break;
                case "loop":
                    _loop = !_loop;
                    Set("loop-file", _loop ? "inf" : "no");
                    Osd(_loop ? "Repetir: activado" : "Repetir: desactivado");
                    UpdateButtons();
                    break;
                case "theme":
                    Theme.Set(!Theme.Dark);
                    Settings.Set("theme", Theme.Dark ? "dark" : "light");
                    break;
                case "boost":
                    _boost = !_boost;
                    Set("af", _boost ? BoostFilter : "");
                    Osd(_boost ? "Realzar audio: activado" : "Realzar audio: desactivado");
                    UpdateButtons();
                    break;
                case "about":
                    using (var dlg = new AboutDialog()) dlg.ShowDialog(this);
                    break;
                default:
                    // "pct0" to "pct9" seek to 0–90 percent of the file, so "pct7" seeks to 70
                    // percent.
                    if (action.StartsWith("pct") && _loaded && int.TryParse(action.Substring(3), out var pct))
                        Command("seek", (pct * 10).ToString(Inv), "absolute-percent+exact");
                    break;
            }
        }

        private void TogglePlay()
        {
            // With nothing loaded, the play action opens the file dialog instead.
            if (!_loaded) { OpenDialog(); return; }
            // When paused at the end with loop off, playback rewinds to the start before resuming,
            // so play restarts the file.
            if (_paused && _eof && !_loop) Command("seek", "0", "absolute+exact");
            // Toggles from the last reported pause state. The real state comes back through the
            // "pause" property.
            Set("pause", _paused ? "no" : "yes");
        }

        private void SeekRel(double s) { if (_loaded) Command("seek", s.ToString(Inv), "relative+exact"); }

        private void SetVolume(double v)
        {
            // Rounded and clamped to 0–200, so 198 + 5 gives 200. Changing the volume also
            // unmutes.
            v = Math.Max(0, Math.Min(200, Math.Round(v)));
            Set("volume", v.ToString("0", Inv));
            if (_muted) Set("mute", "no");
            Osd(v > 100 ? $"Volumen {v:0} % (amplificado)" : $"Volumen {v:0} %");
        }

        private void SetSpeed(double s)
        {
            Set("speed", s.ToString(Inv));
            Osd("Velocidad " + s.ToString("0.##", Inv) + "×");
        }

        private void StepSpeed(int dir)
        {
            // A speed not in the list, such as 1.1, is treated as 1.0 (index 3). The step is
            // clamped at both ends, so "faster" at 2.0 stays at 2.0.
            int i = Array.FindIndex(Speeds, s => Math.Abs(s - _speed) < 0.001);
            if (i < 0) i = 3;
            SetSpeed(Speeds[Math.Max(0, Math.Min(Speeds.Length - 1, i + dir))]);
        }

        private void ToggleSide(SidePanel.Mode mode)
        {
            // Asking for the mode already shown hides the panel. Asking for the other mode
            // switches to it.
            if (_side.Visible && _side.Current == mode) _side.Visible = false;
            else
            {
                _side.Show(mode);
                _side.Visible = true;
            }
            UpdateButtons();
        }

        private string Current => _index >= 0 && _index < _playlist.Count ? _playlist[_index] : null;

        // ---------------------------------------------------------------------
        // Apertura de archivos y lista de reproducción
        // ---------------------------------------------------------------------
        /// <summary>Abrir archivos recibidos de otra instancia que te ha redirigido el proceso principal
        /// (p. ej. se pidió reproducir un archivo con el reproductor ya abierto).</summary>
        public void OpenFromOutside(List<string> files)
        {
            // A minimized window is restored before activation so the new file is visible.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            AddFiles(files, play: true);
        }

        private void OpenDialog(bool play = true)
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "Abrir vídeo o audio",
                Filter = "Vídeo y audio|" + string.Join(";", MediaExt.Select(x => "*." + x)) + "|Todos los archivos|*.*",
                Multiselect = true,
                InitialDirectory = Settings.Get("lastDir", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Remembers the folder of the first selected file for the next dialog.
                Settings.Set("lastDir", Path.GetDirectoryName(dlg.FileNames[0]));
                AddFiles(dlg.FileNames.ToList(), play);
            }
        }

        /// <summary>
        /// Paths that no longer exist are dropped. The rest are appended, duplicates included, and
        /// playback starts at the first new item.
        /// </summary>
        private void AddFiles(List<string> files, bool play)
        {
            files = files.Where(File.Exists).ToList();
            if (files.Count == 0) return;
            int first = _playlist.Count;
            _playlist.AddRange(files);
            RefreshPlaylist();
            if (play) PlayIndex(first);
        }

        private void PlayIndex(int i)
        {
            // Out-of-range indices, and any call before mpv exists, are ignored.
            if (_mpv == null || i < 0 || i >= _playlist.Count) return;
            _index = i;
            // Per-file state is reset before loading so old values are not mixed with the new
            // file's. _loaded comes back in OnFileLoaded, and the frame fields come back as mpv
            // reports them.
            _loaded = false;
            _eof = false;
            _frame = -1;
            _frameCount = 0;
            _fps = 0;
            // Marks are cleared silently, because they are frame numbers of the previous file.
            ClearMarks(false);
            var path = _playlist[i];
            // The embedded timecode is read straight from the file before mpv loads it.
            _tc = MovTimecode.Read(path);
            Command("loadfile", path);
            // Unpauses so the new file plays even if the previous one was paused.
            Set("pause", "no");
            Text = Path.GetFileName(path) + " — FenviVio";
            RefreshPlaylist();
            UpdateButtons();
        }

        private void RemoveAt(int i)
        {
            if (i < 0 || i >= _playlist.Count) return;
            _playlist.RemoveAt(i);
            // Removing an item before the current one shifts the index down by one. Removing the
            // current item sets _index to -1, so Current is null afterwards.
            if (i < _index) _index--;
            else if (i == _index) _index = -1;
            RefreshPlaylist();
            UpdateButtons();
        }

        private void ClearPlaylist()
        {
            _playlist.Clear();
            _index = -1;
            RefreshPlaylist();
            UpdateButtons();
        }

        private void RefreshPlaylist()
        {
            // The list is rebuilt in full on every change. BeginUpdate and EndUpdate stop it
            // redrawing after each item.
            var lb = _side.List;
            lb.BeginUpdate();
            lb.Items.Clear();
            foreach (var p in _playlist) lb.Items.Add(p);
            lb.ActiveIndex = _index;
            lb.EndUpdate();
        }

        private void HookDrop(Control c)
        {
            c.AllowDrop = true;
            // Only file drops are accepted. Any other data shows the no-drop cursor.
            c.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            c.DragDrop += (s, e) =>
            {
                if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths)) return;
                var list = new List<string>();
                foreach (var p in paths)
                {
                    // A dropped folder adds only the files directly inside it whose extension is
                    // in MediaExt, sorted by path. A dropped file is added whatever its extension.
                    if (Directory.Exists(p))
                        list.AddRange(Directory.GetFiles(p).Where(x => MediaExt.Contains(Path.GetExtension(x).TrimStart('.').ToLowerInvariant())).OrderBy(x => x));
                    else list.Add(p);
                }
                // Deferred with BeginInvoke so the drop handler returns before the files are
                // loaded.
                BeginInvoke(new Action(() => AddFiles(list, play: true)));
            };
            foreach (Control child in c.Controls) HookDrop(child);
        }

        // ---------------------------------------------------------------------
        // Marcado de tramo de entrada/salida — estilo Premiere: I y O marcan sobre la marcha y luego
        // se exporta únicamente el tramo. Los fotogramas marcados se muestran en la barra de buscado.
        // ---------------------------------------------------------------------
        private long _markIn = -1, _markOut = -1;

        private void Export()
        {
            // Export needs a loaded current file.
            if (!_loaded || Current == null) { Osd("Abre primero un archivo"); return; }
            // Pauses playback before the export dialogs open.
            Set("pause", "yes");
            var src = Current;

            ExportJob job;
            if (_hasVideo && _fps > 0)
            {
                // The pixel format name is tested for formats that carry alpha, so the options
                // dialog can offer to keep transparency.
                string pix = (_mpv.Get("video-params/hw-pixelformat") ?? _mpv.Get("video-params/pixelformat") ?? "").ToLowerInvariant();
                bool alpha = pix.StartsWith("yuva") || pix.StartsWith("gbrap") || pix.StartsWith("ya") ||
                             pix.Contains("rgba") || pix.Contains("bgra") || pix.Contains("argb") || pix.Contains("abgr");
                // mpv reports "aid" as "no" when there is no audio track.
                bool hasAudio = (_mpv.Get("aid") ?? "no") != "no";
                using (var dlg = new ExportOptionsDialog(src, _fps, _duration, TotalFrames, _markIn, _markOut, alpha, hasAudio))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    job = dlg.Job;
                }
                // Saves settings once the options are accepted.
                Settings.Save();
            }
            else
            {
                // Sin vídeo, o con fotogramas por segundo desconocidos: copia de audio comprimido
                using (var dlg = new SaveFileDialog
                {
                    Title = "Guardar copia compatible",
                    Filter = "M4A|*.m4a",
                    FileName = Path.GetFileNameWithoutExtension(src) + "_compatible.m4a",
                    InitialDirectory = Path.GetDirectoryName(src),
                    OverwritePrompt = true
                })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // Refuses to write over the source file. Full paths are compared without
                    // regard to case.
                    if (string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(this, "Elige un nombre distinto al del archivo original.", "FenviVio");
                        return;
                    }
                    job = new ExportJob { Source = src, Kind = ExportKind.AudioM4a, Output = dlg.FileName, Duration = _duration };
                }
            }

            // ExportDialog runs the job. A null Error means success, and "cancelled" is not
            // reported.
            using (var dlg = new ExportDialog(job))
            {
                dlg.ShowDialog(this);
                if (dlg.Error == null)
                {
                    Osd("Guardado ✓");
                    // An image sequence goes to a folder, so Explorer opens it. Any other output
                    // is a single file, which Explorer opens with the file selected.
                    if (job.Kind == ExportKind.Sequence) Process.Start("explorer.exe", "\"" + job.Output + "\"");
                    else Process.Start("explorer.exe", $"/select,\"{job.Output}\"");
                }
                else if (dlg.Error != "cancelled")
                {
                    MessageBox.Show(this, "Error al exportar:\n" + dlg.Error, "FenviVio",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// With no frame count from mpv, the total is duration × fps rounded: 10 s at 25 fps gives
        /// 250.
        /// </summary>
        private long TotalFrames => _frameCount > 0 ? _frameCount : (long)Math.Round(_duration * _fps);

        private long CurrentFrame
        {
            get
            {
                // Clamped to 0 through total − 1. At 9.999 s and 25 fps, Floor(249.985) gives
                // frame 249.
                long cur = (long)Math.Floor(_time * _fps + 0.01);
                long tot = TotalFrames;
                return tot > 0 ? Math.Max(0, Math.Min(cur, tot - 1)) : Math.Max(0, cur);
            }
        }

        private void SetMark(bool isIn)
        {
            // Condición que se comprueba -_hasVideo-: correr los marcadores de un tramo de audio no tendría sentido.
            if (!_loaded || !_hasVideo || _fps <= 0) { Osd("Abre primero un vídeo"); return; }
            long f = CurrentFrame;
            // Setting in after the current out mark clears out, and setting out before in clears
            // in. With out at 100, marking in at 150 clears out.
            if (isIn)  { _markIn = f; if (_markOut >= 0 && _markOut < f) _markOut = -1; }
            else       { _markOut = f; if (_markIn >= 0 && _markIn > f) _markIn = -1; }
            UpdateMarks();
            Osd((isIn ? "Entrada: fotograma " : "Salida: fotograma ") + (f + 1));
        }

        private void ClearMarks(bool osd)
        {
            bool had = _markIn >= 0 || _markOut >= 0;
            _markIn = _markOut = -1;
            UpdateMarks();
            if (osd && had) Osd("Tramo borrado");
        }

        /// <summary>
        /// Marks are turned into seconds. In is the start of its frame, and out is the end of its
        /// frame, hence the + 1: in 0 and out 24 at 25 fps give 0 to 1.0 s. NaN means no mark.
        /// </summary>
        private void UpdateMarks() =>
            _seek.SetMarks(_markIn >= 0 && _fps > 0 ? _markIn / _fps : double.NaN,
                           _markOut >= 0 && _fps > 0 ? (_markOut + 1) / _fps : double.NaN);

        // ---------------------------------------------------------------------
        // Pantalla completa (reproductor inmersivo)
        // ---------------------------------------------------------------------
        private void OnThemeChanged()
        {
            BackColor = Theme.Bg;
            Theme.ApplyTitleBar(this);
            UpdateButtons();
            // Repaints every child so each picks up the new theme colours.
            Invalidate(true);
        }

        private void ToggleFullscreen()
        {
            if (!_fullscreen)
            {
                _prevState = WindowState;
                // When the window is maximized, RestoreBounds is saved so leaving fullscreen still
                // has the normal-size bounds.
                _prevBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                _fullscreen = true;
                FormBorderStyle = FormBorderStyle.None;
                // The state must be Normal before Bounds can cover the whole screen the window is
                // on, without borders.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
                // In fullscreen, mpv hides the cursor after 1200 ms without movement.
                Set("cursor-autohide", "1200");
            }
            else
            {
                _fullscreen = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                // Bounds are restored before the state, so a window that was maximized becomes
                // maximized again with the correct restore size.
                Bounds = _prevBounds;
                WindowState = _prevState;
                // The bar may have been hidden by CheckIdle.
                _bar.Visible = true;
                Set("cursor-autohide", "no");
            }
            UpdateButtons();
        }

        private void CheckIdle()
        {
            var m = Cursor.Position;
            // Mouse movement is tracked in screen coordinates even outside fullscreen, so the idle
            // timer is fresh on entering it.
            if (m != _lastMouse) { _lastMouse = m; _lastMove = DateTime.Now; }
            if (!_fullscreen) return;
            // The cursor counts as over the bar when it is within the bar's height plus 40 scaled
            // pixels of the window's bottom.
            bool overBar = m.Y > Bounds.Bottom - _bar.Height - Ui.S(40);
            // The bar hides after 2.5 s without movement, and only while playing, not hovering
            // near the bar, and not dragging the seek bar. Visible is assigned only when it
            // actually changes.
            bool idle = (DateTime.Now - _lastMove).TotalMilliseconds > 2500 && !_paused && !overBar && !_seek.Dragging;
            if (_bar.Visible == idle) _bar.Visible = !idle;
        }

        // ---------------------------------------------------------------------
        // Teclado local (cuando la ventana de vídeo ya no lo captura)
        // ---------------------------------------------------------------------
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Dejar en paz el listado de la playlist: es él quien gobierna las flechas y Retorno.
            if (ActiveControl is PlaylistBox &&
                (keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Return || keyData == Keys.Delete))
                return base.ProcessCmdKey(ref msg, keyData);

            // Used when the form has keyboard focus instead of mpv's window.
            var action = KeyToAction(keyData);
            // A handled key returns true so the focused control never receives it.
            if (action != null) { Dispatch(action); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Must stay consistent with MpvKeys. It also accepts F11, the plus key, Ctrl+O and Ctrl+S.
        /// </summary>
        private static string KeyToAction(Keys k)
        {
            switch (k)
            {
                case Keys.Space: case Keys.K: return "toggle";
                case Keys.Left: return "back5";
                case Keys.Right: return "fwd5";
                // Modifiers are combined into the key data, so Shift+Left is its own case and does
                // not match plain Left.
                case Keys.Left | Keys.Shift: return "back1";
                case Keys.Right | Keys.Shift: return "fwd1";
                case Keys.J: return "back10";
                case Keys.Oemcomma: return "frame-back";
                case Keys.OemPeriod: return "frame-fwd";
                case Keys.Up: return "vol-up";
                case Keys.Down: return "vol-down";
                case Keys.M: return "mute";
                case Keys.Enter: case Keys.F: case Keys.F11: return "fullscreen";
                case Keys.Escape: return "escape";
                case Keys.Home: return "start";
                case Keys.End: return "end";
                case Keys.OemOpenBrackets: return "slower";
                case Keys.Oemplus: case Keys.OemCloseBrackets: return "faster";
                case Keys.O: case Keys.O | Keys.Control: return "open";
                case Keys.I: return "info";
                case Keys.Tab: return "playlist";
                case Keys.E: case Keys.S | Keys.Control: return "export";
                case Keys.N: return "next";
                case Keys.P: return "prev";
                case Keys.L: return "loop";
                case Keys.T: return "theme";
                case Keys.B: return "boost";
                case Keys.F1: return "about";
                case Keys.I | Keys.Shift: return "mark-in";
                case Keys.O | Keys.Shift: return "mark-out";
                case Keys.X | Keys.Shift: return "mark-clear";
            }
            // Number keys in both the top row and the numeric keypad map to the percent jumps.
            if (k >= Keys.D0 && k <= Keys.D9) return "pct" + (int)(k - Keys.D0);
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "pct" + (int)(k - Keys.NumPad0);
            return null;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // La rueda encima de la lista de reproducción o de la información pertenece a ese panel, no al volumen
            if (_side.Visible && _side.Bounds.Contains(PointToClient(Cursor.Position))) return;
            // Only the sign of the wheel delta is used, giving 5 percent per event.
            SetVolume(_volume + (e.Delta > 0 ? 5 : -5));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Persists volume, boost and theme before the engine is shut down.
            Settings.Set("volume", _volume.ToString("0", Inv));
            Settings.Set("boost", _boost ? "1" : "0");
            Settings.Set("theme", Theme.Dark ? "dark" : "light");
            Settings.Save();
            _idleTimer.Stop();
            // _mpv is cleared before Dispose, so any event or call that arrives during shutdown
            // finds no engine and does nothing.
            var mpv = _mpv;
            _mpv = null;
            mpv?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
