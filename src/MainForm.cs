/*
 * Runs the player window: a libmpv video surface sits in a Windows Forms panel, with a control bar
 * below it and a side panel on the right for the playlist, file info and markers. Key presses
 * reach Dispatch by two routes, and the two key tables must stay in step. ProcessCmdKey handles
 * them when the form has focus. When the video surface has focus, mpv sends them as script
 * messages bound in the input.conf that WriteInputConf writes. OnProperty caches the time,
 * duration, frame number, frame count and fps that mpv reports, and the frame counter, in/out
 * marks, markers and export all read those fields. Command and Set do nothing until InitMpv has
 * run, and PlayIndex resets all per-file state before it asks mpv to load a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FenviVio
{
    internal sealed class MainForm : Form
    {
        // ---- reproducción -------------------------------------------------
        private Mpv _mpv;
        /// <summary>
        /// Full paths in play order; _index points into this list, and it is -1 when no entry is
        /// current, in which case Current returns null.
        /// </summary>
        private readonly List<string> _playlist = new List<string>();
        private int _index = -1;
        /// <summary>
        /// Kept until OnLoad, because PlayIndex returns early while _mpv is still null, so these
        /// files can only start once the engine exists.
        /// </summary>
        private readonly List<string> _startupFiles;
        /// <summary>
        /// Cached copies of mpv properties: OnProperty writes them when mpv reports a change, not
        /// when Set sends one, so code that reads them right after a Set still sees the old value.
        /// </summary>
        private double _time, _duration;
        private double _speed = 1.0;
        private double _volume = 100;
        /// <summary>
        /// _paused starts true so the play glyph shows before any file; _loaded stays false from
        /// PlayIndex until FileLoaded fires, and seek, frame-step and export actions check it.
        /// </summary>
        private bool _muted, _paused = true, _eof, _loop, _loaded;
        private bool _hasVideo;

        /// <summary>
        /// StepSpeed moves through this table by index and falls back to index 3 (1.0) when the
        /// current speed is not in it, so 1.0 must stay in that slot if entries are added.
        /// </summary>
        private static readonly double[] Speeds = { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---- realce de audio bajo (filtro dynaudnorm de ffmpeg) ------------
        // El filtro dynaudnorm iguala el volumen por zonas recorriendo el audio.
        private bool _boost;
        /// <summary>
        /// Passed whole as mpv's "af" option: switching the boost on replaces the audio filter
        /// chain with this single labelled filter, and switching it off sets the chain to an empty
        /// string.
        /// </summary>
        private const string BoostFilter = "@dtboost:lavfi=[dynaudnorm=f=150:g=15:p=0.95:m=10]";

        // ---- timecode real del archivo (leído de los datos de la cámara) ----
        private MovTimecode.Result _tc;

        // ---- extensiones aceptadas -----------------------------------------
        private static readonly string[] MediaExt = {
            "mov","mp4","m4v","mkv","avi","mxf","webm","wmv","flv","mpg","mpeg","ts","mts","m2ts",
            "3gp","ogv","dv","y4m","gif","r3d",
            "mp3","wav","aif","aiff","flac","ogg","m4a","aac","wma","opus","ac3"
        };

        // ---- pantalla completa ----------------------------------------------
        private bool _fullscreen;
        /// <summary>
        /// Window state and bounds from before fullscreen, restored by ToggleFullscreen on exit.
        /// </summary>
        private FormWindowState _prevState;
        private Rectangle _prevBounds;
        /// <summary>
        /// Last cursor position that CheckIdle saw, used to detect movement by polling instead of
        /// through mouse events.
        /// </summary>
        private Point _lastMouse;

        // ---- interfaz -------------------------------------------------------
        private readonly ThemedPanel _stage;
        private readonly ThemedPanel _bar;
        private readonly ThemedPanel _row;
        /// <summary>
        /// Its window handle is given to mpv as "wid", so mpv draws into this panel; its clicks go
        /// through OnClientMessage with the same names that mpv's own bindings send.
        /// </summary>
        private readonly Panel _video;
        /// <summary>
        /// Covers _video on the stage and shows the welcome screen or, for audio-only files, the
        /// audio view; OnFileLoaded hides it once a file with a video track loads.
        /// </summary>
        private readonly HomePanel _home;
        private readonly SidePanel _side;
        private readonly SeekBar _seek;
        private readonly IconButton _btnPrev, _btnFrameBack, _btnPlay, _btnFrameFwd, _btnNext;
        private readonly FlatLabel _lblTime, _lblFrame;
        private readonly IconButton _btnMute, _btnLoop, _btnInfo, _btnList, _btnMarkers;
        private readonly IconButton _btnExport, _btnOpen, _btnTheme, _btnFull;
        private readonly IconButton _btnBoost;
        private readonly FlatLabel _lblSpeed;
        private readonly VolumeSlider _vol;
        private readonly ContextMenuStrip _speedMenu;
        private readonly ToolTip _tips;
        /// <summary>
        /// Ticks every 200 ms to poll the cursor and hide or show the control bar in fullscreen.
        /// </summary>
        private readonly System.Windows.Forms.Timer _idleTimer;
        /// <summary>
        /// Holds back a single click for the system double-click time so that a double click
        /// arriving inside that window can cancel the pending play/pause.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clickTimer;

        private DateTime _lastMove = DateTime.Now;
        /// <summary>
        /// Time of the last double click; a click message within 400 ms of it is dropped.
        /// </summary>
        private DateTime _lastDbl = DateTime.MinValue;

        // ---- fotograma actual (se actualiza con estimated-frame-number) ----
        private long _frame = -1;
        /// <summary>
        /// 0 means mpv has not reported a frame count, and TotalFrames then estimates one from
        /// duration × fps.
        /// </summary>
        private long _frameCount;
        /// <summary>
        /// Container frame rate; while it is 0, the frame counter, marks, markers and go-to-frame
        /// are all disabled.
        /// </summary>
        private double _fps;

        // ---- marcas de tramo de exportación (en fotogramas, -1 = sin marca) --
        private long _markIn = -1, _markOut = -1;

        // ---- marcadores (comentarios colocados en el tiempo) ----------------
        private List<Marker> _markers = new List<Marker>();

        /// <summary>
        /// Settings are read before any control is built so the first layout already uses the saved
        /// volume, boost and theme; a saved volume of "250" is clamped to 200, and an unparsable
        /// one leaves the default of 100.
        /// </summary>
        public MainForm(List<string> files)
        {
            _startupFiles = files;
            Ui.Init();
            // Any saved value other than "light", including a missing one, gives the dark theme.
            Theme.Set(Settings.Get("theme", "dark") != "light");
            if (double.TryParse(Settings.Get("volume", "100"), NumberStyles.Float, Inv, out double v))
                _volume = Math.Max(0, Math.Min(200, v));
            _boost = Settings.Get("boost", "0") == "1";

            Text = "FenviVio";
            Icon = LoadIcon();
            // Automatic scaling is turned off; every size and offset below is computed explicitly.
            AutoScaleMode = AutoScaleMode.None;
            MinimumSize = new Size(Ui.S(680), Ui.S(440));
            Size = new Size(Ui.S(1280), Ui.S(780));
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            AllowDrop = true;
            BackColor = Theme.Bg;
            Font = Ui.Body;

            _tips = new ToolTip { InitialDelay = 500, ReshowDelay = 100 };

            // =====================  zona de vídeo  ==========================
            _stage = new ThemedPanel { Dock = DockStyle.Fill, BackSource = () => Color.Black };
            _stage.RefreshTheme();

            _video = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            // Routing clicks through OnClientMessage lets the panel and mpv's own mouse bindings
            // share one single-click versus double-click path.
            _video.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) OnClientMessage(new[] { "dt-click" }); };
            _video.MouseDoubleClick += (s, e) => { if (e.Button == MouseButtons.Left) OnClientMessage(new[] { "dt-dblclick" }); };

            _home = new HomePanel { Dock = DockStyle.Fill };
            _home.OpenClicked += (s, e) => OpenDialog();
            _home.AboutClicked += (s, e) => Dispatch("about");
            // Handle is passed so the purchase flow has this window as its owner; the thank-you
            // message appears only when PurchaseAsync reports success.
            _home.BuyClicked += async (s, e) =>
            {
                if (await StoreLicense.PurchaseAsync(Handle))
                    Osd("¡Gracias por comprar FenviVio!");
            };
            // BeginInvoke queues ApplyLicense on the UI thread, and it needs a created window
            // handle, hence the IsHandleCreated check.
            StoreLicense.Changed += () =>
            {
                if (IsHandleCreated) BeginInvoke(new Action(ApplyLicense));
            };
            // In audio mode the home panel stands in for the video surface, so it takes over
            // double click for fullscreen and left click for play/pause.
            _home.MouseDoubleClick += (s, e) => { if (_home.AudioMode) OnClientMessage(new[] { "dt-dblclick" }); };
            _home.MouseClick += (s, e) =>
            {
                if (_home.AudioMode && e.Button == MouseButtons.Left) OnClientMessage(new[] { "dt-click" });
            };

            _stage.Controls.Add(_video);
            _stage.Controls.Add(_home);
            // The home panel sits above the video panel in the same fill area, and only its
            // Visible flag decides which one shows.
            _home.BringToFront();

            _side = new SidePanel { Dock = DockStyle.Right, Visible = false };
            // Playback starts from the dialog only when nothing is current (_index < 0); otherwise
            // the chosen files are just appended to the list.
            _side.AddButton.Click += (s, e) => OpenDialog(_index < 0);
            _side.ClearButton.Click += (s, e) => ClearPlaylist();
            _side.List.PlayRequested += PlayIndex;
            _side.List.RemoveRequested += RemoveAt;

            // marcadores
            _side.Markers.FrameText = f => string.Format("Fotograma {0}   ·   {1}", f + 1, FrameTc(f));
            _side.Markers.JumpRequested += GoToMarker;
            _side.Markers.RenameRequested += RenameMarker;
            _side.Markers.RemoveRequested += RemoveMarker;
            _side.MarkExportButton.Click += (s, e) => ExportMarkers();
            _side.MarkClearButton.Click += (s, e) => ClearAllMarkers();

            // =====================  barra de control  =======================
            _bar = new ThemedPanel { Dock = DockStyle.Bottom, Height = Ui.S(74), TopLine = true };

            _seek = new SeekBar { Dock = DockStyle.Top };
            // When the pointer is over a marker cue, the tooltip shows that marker's name;
            // otherwise it shows time and 1-based frame. At 25 fps, t = 2.0 gives floor(50 + 1e-6)
            // + 1 = F51, and the 1e-6 stops a product like 49.9999999 from dropping a frame.
            _seek.HoverText = t =>
            {
                int c = _seek.CueAt(_seek.HoverX);
                if (c >= 0 && c < _markers.Count) return _markers[c].Name;
                return _fps > 0 && _hasVideo
                    ? FormatTime(t) + "  ·  F" + (Math.Floor(t * _fps + 1e-6) + 1).ToString("0")
                    : FormatTime(t);
            };
            // While the user drags, non-final seeks use keyframes so they stay fast; the final
            // seek is exact. When the release lands on a cue, the playhead snaps to that marker's
            // exact frame instead.
            _seek.Seek += (t, final) =>
            {
                int cue = final ? _seek.CueAt(_seek.HoverX) : -1;
                if (cue >= 0 && cue < _markers.Count) { GoToMarker(cue); return; }
                Command("seek", t.ToString("0.000", Inv), final ? "absolute+exact" : "absolute+keyframes");
            };

            // Docking lays out the Controls collection from last to first, so the Fill row is
            // added before _seek; that lets _seek claim the top strip first and leaves the rest to
            // _row.
            _row = new ThemedPanel { Dock = DockStyle.Fill };
            _bar.Controls.Add(_row);
            _bar.Controls.Add(_seek);
            _bar.Padding = new Padding(Ui.S(6), Ui.S(4), Ui.S(6), Ui.S(4));

            // PlayIndex ignores indexes outside the list, so Prev at the first entry and Next at
            // the last do nothing, even before UpdateButtons disables them.
            _btnPrev = Btn(Glyph.Previous, "Anterior (P)", () => PlayIndex(_index - 1), 36);
            _btnFrameBack = Btn(Glyph.StepBack, "Fotograma anterior ( , )", () => Dispatch("frame-back"), 36);
            _btnPlay = Btn(Glyph.Play, "Reproducir / Pausa (Espacio)", TogglePlay, 44);
            _btnPlay.Accent = true;
            _btnFrameFwd = Btn(Glyph.StepForward, "Fotograma siguiente ( . )", () => Dispatch("frame-fwd"), 36);
            _btnNext = Btn(Glyph.Next, "Siguiente (N)", () => PlayIndex(_index + 1), 36);

            _lblTime = new FlatLabel(Ui.Mono, false);
            _lblFrame = new FlatLabel(Ui.Mono, true);
            // The frame label is clickable and opens the same go-to-frame prompt as the G key.
            _lblFrame.Highlight = true;
            _lblFrame.Cursor = Cursors.Hand;
            _lblFrame.Click += (s, e) => Dispatch("goto");
            _tips.SetToolTip(_lblFrame, "Fotograma actual / total  ·  Timecode. Clic (o G) para ir a un fotograma exacto");

            _btnMute = Btn(Glyph.Volume, "Silenciar (Ctrl+M)", () => Dispatch("mute"), 36);
            _vol = new VolumeSlider { Value = _volume };
            // The new level goes to mpv, and mpv reports it back through the "volume" property;
            // moving the slider also unmutes, so any level change is heard at once.
            _vol.ValueChanged += val =>
            {
                _volume = val;
                Set("volume", val.ToString("0", Inv));
                if (_muted) Set("mute", "no");
            };
            _tips.SetToolTip(_vol, "Volumen (↑ ↓, rueda del ratón). La marca es el 100 % (volumen original); a la derecha se amplifica hasta 200 %");

            _btnBoost = Btn("\uE9E9", "Realzar audio bajo (B)", () => Dispatch("boost"), 36);

            _lblSpeed = new FlatLabel(Ui.BodyBold, false) { Highlight = true, Cursor = Cursors.Hand };
            _lblSpeed.SetText("1×");
            _tips.SetToolTip(_lblSpeed, "Velocidad ( [ ] )");
            _speedMenu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), ShowImageMargin = true, Font = Ui.Body };
            // Each item keeps its speed in Tag, and the click handler reads it from there instead
            // of from its label.
            foreach (double sp in Speeds)
            {
                var mi = new ToolStripMenuItem(sp.ToString("0.##", Inv) + "×") { Tag = sp };
                mi.Click += (s, e) => SetSpeed((double)((ToolStripMenuItem)s).Tag);
                _speedMenu.Items.Add(mi);
            }
            // The item matching the current speed is checked, with a 0.001 tolerance for double
            // comparison; the menu opens upward by its own height so it sits above the label.
            _lblSpeed.Click += (s, e) =>
            {
                foreach (ToolStripMenuItem mi in _speedMenu.Items)
                    mi.Checked = Math.Abs((double)mi.Tag - _speed) < 0.001;
                _speedMenu.Show(_lblSpeed, new Point(0, -_speedMenu.PreferredSize.Height));
            };

            _btnLoop = Btn(Glyph.Loop, "Repetir (L)", () => Dispatch("loop"), 36);
            _btnInfo = Btn(Glyph.Info, "Información del archivo (I)", () => Dispatch("info"), 36);
            _btnList = Btn(Glyph.List, "Lista de reproducción (Tab)", () => Dispatch("playlist"), 36);
            _btnMarkers = Btn("\uE7C1", "Marcadores: M pone uno · Mayús+M abre la lista · Ctrl+← / → salta entre ellos",
                              () => Dispatch("markers"), 36);
            _btnExport = Btn(Glyph.Save, "Exportar: MP4 o secuencia de imágenes (E)", () => Dispatch("export"), 36);
            _btnOpen = Btn(Glyph.Open, "Abrir (O)", () => OpenDialog(), 36);
            _btnTheme = Btn(Theme.Dark ? Glyph.Sun : Glyph.Moon, "Tema claro / oscuro (T)", () => Dispatch("theme"), 36);
            _btnFull = Btn(Glyph.FullScreen, "Pantalla completa (F)", ToggleFullscreen, 36);

            // reparto manual en dos lados
            _row.Controls.AddRange(new Control[] {
                _btnPrev, _btnFrameBack, _btnPlay, _btnFrameFwd, _btnNext,
                _lblTime, _lblFrame,
                _btnMute, _vol, _btnBoost, _lblSpeed, _btnLoop, _btnInfo, _btnList, _btnMarkers,
                _btnExport, _btnOpen, _btnTheme, _btnFull });
            // The row has no docking or flow layout, so LayoutRow places every child by hand
            // whenever the row lays out.
            _row.Layout += (s, e) => LayoutRow();

            Controls.Add(_stage);
            Controls.Add(_side);
            Controls.Add(_bar);
            // Bringing the Fill stage to the front makes it dock last, so it takes only the space
            // left by _side on the right and _bar at the bottom.
            _stage.BringToFront();

            // Covers the form and every child control that exists at this point.
            HookDrop(this);
            _clickTimer = new System.Windows.Forms.Timer { Interval = SystemInformation.DoubleClickTime };
            // Fires only if no double click stopped the timer within the double-click time, and
            // then toggles playback once.
            _clickTimer.Tick += (s, e) => { _clickTimer.Stop(); TogglePlay(); };

            _idleTimer = new System.Windows.Forms.Timer { Interval = 200 };
            _idleTimer.Tick += (s, e) => CheckIdle();
            _idleTimer.Start();

            Theme.Changed += OnThemeChanged;
            UpdateTimeUi();
            UpdateButtons();
        }

        /// <summary>
        /// The size argument goes to IconButton: 36 for ordinary buttons, 44 for the play button.
        /// </summary>
        private IconButton Btn(string glyph, string tip, Action click, int size = 36)
        {
            var b = new IconButton(glyph, size);
            b.Click += (s, e) => click();
            _tips.SetToolTip(b, tip);
            return b;
        }

        /// <summary>
        /// Falls back to the default form icon (null) when the embedded resource is missing or
        /// cannot be read as an icon.
        /// </summary>
        private static Icon LoadIcon()
        {
            try
            {
                using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico"))
                    return s != null ? new Icon(s) : null;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------- layout
        private void LayoutRow()
        {
            // The left group (transport and time) flows rightward from x, the right group is
            // placed leftward from the far edge, and the frame counter goes in whatever gap is
            // left between them.
            int h = _row.ClientSize.Height, x = Ui.S(2), gap = Ui.S(2);
            void Put(Control c, int extra = 0)
            {
                // Hidden controls take no space, so the next one moves up into their slot.
                if (!c.Visible) return;
                c.Location = new Point(x, (h - c.Height) / 2);
                x += c.Width + gap + extra;
            }
            Put(_btnPrev); Put(_btnFrameBack); Put(_btnPlay); Put(_btnFrameFwd); Put(_btnNext, Ui.S(10)); Put(_lblTime, Ui.S(10));

            int right = _row.ClientSize.Width - Ui.S(2);
            // This array is in right-to-left order: _btnFull ends up at the far right and _btnMute
            // is the leftmost control of the right-hand group.
            foreach (Control c in new Control[] { _btnFull, _btnTheme, _btnOpen, _btnExport, _btnMarkers, _btnList, _btnInfo, _btnLoop,
                                                  _lblSpeed, _btnBoost, _vol, _btnMute })
            {
                right -= c.Width;
                c.Location = new Point(right, (h - c.Height) / 2);
                // The extra offset after the speed label and the loop button adds a wider gap at
                // those two points in the group.
                right -= gap + (c == _lblSpeed || c == _btnLoop ? Ui.S(4) : 0);
            }
            // On a narrow row the volume slider is hidden, and the mute button plus the wheel and
            // arrow keys still control volume.
            _vol.Visible = _row.ClientSize.Width > Ui.S(900);
            // The mute button then moves right into the slider's place.
            if (!_vol.Visible) _btnMute.Left = _vol.Right - _btnMute.Width;

            // el contador de fotogramas llena lo que hay en medio
            _lblFrame.Visible = x + _lblFrame.Width < _vol.Left - Ui.S(12) ||
                                (!_vol.Visible && x + _lblFrame.Width < _btnMute.Left - Ui.S(12));
            _lblFrame.Location = new Point(x, (h - _lblFrame.Height) / 2);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Title bar theming needs a window handle, so it runs here and again on each theme
            // change.
            Theme.ApplyTitleBar(this);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The licence is checked after the window is visible, so an expired-trial dialog has a
            // shown owner to be modal over.
            await StoreLicense.RefreshAsync(Handle);
            ApplyLicense();
        }

        /// <summary>
        /// Set while the expired-trial dialog is open so that another Changed notification does not
        /// stack a second dialog on top of it.
        /// </summary>
        private bool _trialDialogOpen;

        private void ApplyLicense()
        {
            switch (StoreLicense.Current)
            {
                case StoreLicense.State.Trial:
                    int d = StoreLicense.DaysLeft;
                    // DaysLeft of 1 or less is shown in the singular wording; any other value is
                    // shown as a count of days.
                    _home.SetTrial((d <= 1 ? "Prueba gratis: queda 1 día" : "Prueba gratis: quedan " + d + " días") + "  ·  Comprar");
                    break;
                case StoreLicense.State.Expired:
                    _home.SetTrial(null);
                    if (_trialDialogOpen) break;
                    _trialDialogOpen = true;
                    // No reproducimos con el periodo vencido: pausamos y ofrecemos comprar.
                    try { Command("set", "pause", "yes"); } catch { }
                    // The dialog is modal; closing it without a purchase closes the main window.
                    using (var dlg = new TrialDialog())
                    {
                        dlg.ShowDialog(this);
                        _trialDialogOpen = false;
                        if (dlg.Purchased) Osd("¡Gracias por comprar FenviVio!");
                        else Close();
                    }
                    break;
                default:
                    _home.SetTrial(null);
                    break;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The engine is started in OnLoad, before any file is added, because it needs _video's
            // window handle; if it fails to start, the form shows the error and closes.
            try { InitMpv(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se ha podido iniciar el motor de video:\n" + ex.Message,
                    "FenviVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            if (_startupFiles.Count > 0) AddFiles(_startupFiles, true);
        }

        private void InitMpv()
        {
            // OnLoad runs on the UI thread, so Current here is the form's synchronization context.
            _mpv = new Mpv(SynchronizationContext.Current);
            var mpv = _mpv;

            mpv.SetOption("wid", _video.Handle.ToInt64().ToString(Inv));
            mpv.SetOption("terminal", "no");
            string log = Environment.GetEnvironmentVariable("FENVIVIO_LOG");
            if (!string.IsNullOrEmpty(log)) mpv.SetOption("log-file", log);
            // idle keeps mpv running with no file loaded, and keep-open makes it stop on the last
            // frame at the end instead of unloading; that is what sets eof-reached, which
            // OnProperty and TogglePlay depend on.
            mpv.SetOption("idle", "yes");
            mpv.SetOption("force-window", "yes");
            mpv.SetOption("keep-open", "yes");
            mpv.SetOption("hwdec", "auto-safe");
            // Precise seeking lets a seek land on the exact frame that GoToFrame, markers and
            // marks compute.
            mpv.SetOption("hr-seek", "yes");
            mpv.SetOption("osc", "no");
            mpv.SetOption("ytdl", "no");
            // Scripts, user config and built-in bindings are switched off, so the only key and
            // mouse bindings mpv uses are the ones in the input.conf written below.
            mpv.SetOption("load-scripts", "no");
            foreach (var o in new[] { "load-stats-overlay", "load-console", "load-select", "load-commands",
                                      "load-positioning", "load-auto-profiles" })
                mpv.SetOption(o, "no");
            mpv.SetOption("input-cursor-passthrough", "yes");
            mpv.SetOption("config", "no");
            mpv.SetOption("drag-and-drop", "no");
            mpv.SetOption("input-default-bindings", "no");
            mpv.SetOption("input-builtin-bindings", "no");
            mpv.SetOption("input-vo-keyboard", "yes");
            mpv.SetOption("input-cursor", "yes");
            mpv.SetOption("input-conf", WriteInputConf());
            mpv.SetOption("cursor-autohide", "no");
            mpv.SetOption("background-color", "#000000");
            mpv.SetOption("volume", _volume.ToString("0", Inv));
            // Se amplifica hasta 200 %; por encima de la marca (volumen original)
            // el sonido puede saturar (recortar picos).
            mpv.SetOption("volume-max", "200");
            // When boost was saved as on, the filter is applied from the first file, and the B
            // action toggles it later.
            if (_boost) mpv.SetOption("af", BoostFilter);
            mpv.SetOption("screenshot-directory",
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            mpv.SetOption("osd-font", "Segoe UI Semibold");
            mpv.SetOption("osd-font-size", "30");
            mpv.SetOption("osd-color", "#FFFFFF");
            mpv.SetOption("osd-border-color", "#B0000000");
            mpv.SetOption("osd-border-size", "1.6");
            mpv.SetOption("osd-margin-x", "28");
            mpv.SetOption("osd-margin-y", "22");
            mpv.SetOption("osd-bar", "no");
            mpv.SetOption("osd-duration", "1100");

            // Handlers are attached before Initialize so no early event is missed.
            mpv.PropertyChanged += OnProperty;
            mpv.FileLoaded += OnFileLoaded;
            mpv.VideoReconfig += RefreshInfo;
            mpv.EndFile += OnEndFile;
            mpv.ClientMessage += OnClientMessage;

            mpv.Initialize();

            // The second argument pairs with the type OnProperty casts to: the flag properties
            // (pause, eof-reached, mute) are read as bool, the two frame properties as long, and
            // the rest as double.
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

        // Teclado y ratón a través de script-message: mpv los entrega en el hilo de
        // eventos junto con el resto.
        private static readonly Dictionary<string, string> MpvKeys = new Dictionary<string, string> {
            { "SPACE", "toggle" }, { "k", "toggle" },
            { "LEFT", "back5" }, { "RIGHT", "fwd5" }, { "Shift+LEFT", "back1" }, { "Shift+RIGHT", "fwd1" },
            { "j", "back10" },
            { ",", "frame-back" }, { ".", "frame-fwd" },
            { "UP", "vol-up" }, { "DOWN", "vol-down" }, { "Ctrl+m", "mute" },
            // Los marcadores usan m/M/Ctrl+←/→.
            { "m", "marker-add" }, { "M", "markers" },
            { "Ctrl+LEFT", "marker-prev" }, { "Ctrl+RIGHT", "marker-next" },
            { "f", "fullscreen" }, { "ENTER", "fullscreen" }, { "ESC", "escape" },
            { "HOME", "start" }, { "END", "end" },
            { "[", "slower" }, { "]", "faster" },
            { "o", "open" }, { "i", "info" }, { "TAB", "playlist" }, { "e", "export" },
            { "n", "next" }, { "p", "prev" }, { "l", "loop" }, { "t", "theme" }, { "b", "boost" },
            { "0", "pct0" }, { "1", "pct1" }, { "2", "pct2" }, { "3", "pct3" }, { "4", "pct4" },
            { "5", "pct5" }, { "6", "pct6" }, { "7", "pct7" }, { "8", "pct8" }, { "9", "pct9" },
            { "g", "goto" }, { "Ctrl+g", "goto" }, { "F1", "about" },
            { "I", "mark-in" }, { "O", "mark-out" }, { "X", "mark-clear" }
        };

        /// <summary>
        /// Rewrites input.conf at every start under the local application data folder, one line per
        /// MpvKeys entry; for example "," becomes ", script-message dt-key frame-back", which comes
        /// back through ClientMessage to Dispatch("frame-back").
        /// </summary>
        private static string WriteInputConf()
        {
            var lines = new List<string> {
                "MBTN_LEFT script-message dt-click",
                "MBTN_LEFT_DBL script-message dt-dblclick",
                "WHEEL_UP script-message dt-key vol-up",
                "WHEEL_DOWN script-message dt-key vol-down"
            };
            foreach (var kv in MpvKeys) lines.Add(kv.Key + " script-message dt-key " + kv.Value);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviVio");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "input.conf");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// _mpv is null before InitMpv and after OnFormClosing, so calls at those times do nothing
        /// instead of throwing.
        /// </summary>
        private void Command(params string[] args)
        {
            _mpv?.Command(args);
        }
        private void Set(string name, string value)
        {
            _mpv?.Set(name, value);
        }
        private void Osd(string text)
        {
            // Each message stays on screen for 1100 ms, the same length as the osd-duration
            // option.
            Command("show-text", text, "1100");
        }

        // ---------------------------------------------------- eventos de libmpv

        private void OnProperty(string name, object v)
        {
            // A null value means mpv has the property unavailable (no file, or not known yet);
            // each case then falls back to 0, or to -1 for the frame number.
            switch (name)
            {
                case "time-pos": _time = v as double? ?? 0; UpdateTimeUi(); break;
                case "duration": _duration = v as double? ?? 0; UpdateTimeUi(); break;
                case "estimated-frame-number": _frame = v as long? ?? -1; UpdateTimeUi(); break;
                case "estimated-frame-count": _frameCount = v as long? ?? 0; UpdateTimeUi(); break;
                // Marker cues sit on the seek bar at frame / fps seconds, so they are redrawn
                // whenever the frame rate becomes known or changes.
                case "container-fps": _fps = v as double? ?? 0; UpdateTimeUi(); RefreshMarkers(); break;
                case "pause": _paused = v is true; UpdateButtons(); break;
                case "mute": _muted = v is true; UpdateButtons(); break;
                case "volume": if (v is double vv) { _volume = vv; _vol.Value = vv; } break;
                case "speed": if (v is double ss) { _speed = ss; _lblSpeed.SetText(ss.ToString("0.##", Inv) + "×"); } break;
                case "eof-reached":
                    _eof = v is true;
                    // Auto-advance: at the end, with loop off and another entry after this one,
                    // the next entry plays; for example, index 1 of 3 moves on to index 2, while
                    // the last entry stays paused on its final frame.
                    if (_eof && !_loop && _index >= 0 && _index < _playlist.Count - 1)
                        PlayIndex(_index + 1);
                    UpdateButtons();
                    break;
            }
        }

        private void OnFileLoaded()
        {
            _loaded = true;
            // mpv reports "no" (or nothing) for "vid" when the file has no video track; audio-only
            // files switch the home panel to its audio view.
            _hasVideo = (_mpv.Get("vid") ?? "no") != "no";
            if (_hasVideo)
            {
                _home.Visible = false;
            }
            else
            {
                _home.ShowAudio(Path.GetFileName(Current));
                _home.Visible = true;
            }
            RefreshInfo();
            UpdateButtons();
        }

        private void OnEndFile(int reason, int error)
        {
            if (reason == Mpv.EndError)
            {
                string name = Path.GetFileName(Current ?? "");
                MessageBox.Show(this,
                    "No se ha podido reproducir «" + name + "».\n\n" + Mpv.ErrorString(error) +
                    "\n\nPuede que el archivo esté dañado o no sea un archivo multimedia.",
                    "FenviVio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // PlayIndex cleared _loaded, so if the failing file never finished loading, the
                // welcome screen comes back instead of an empty black panel.
                if (!_loaded) { _home.ShowWelcome(); _home.Visible = true; }
            }
        }

        private void OnClientMessage(string[] args)
        {
            if (args.Length == 0) return;
            switch (args[0])
            {
                case "dt-key":
                    if (args.Length > 1) Dispatch(args[1]);
                    break;
                case "dt-click":
                    // sincronizado con el doble clic para no alternar la reproducción al ampliar
                    if ((DateTime.Now - _lastDbl).TotalMilliseconds < 400) break;
                    // Restarting the timer means TogglePlay runs one double-click interval after
                    // the last single click, unless a double click stops it first.
                    _clickTimer.Stop(); _clickTimer.Start();
                    break;
                case "dt-dblclick":
                    _lastDbl = DateTime.Now;
                    _clickTimer.Stop();
                    ToggleFullscreen();
                    break;
            }
        }

        // -------------------------------------------------------------- atajos
        private void Dispatch(string action)
        {
            // All actions come through this one switch: key presses from both routes, toolbar
            // buttons and panel links. An unknown action does nothing unless it has the pct form.
            switch (action)
            {
                case "toggle": TogglePlay(); break;
                case "back5": SeekRel(-5); break;
                case "fwd5": SeekRel(5); break;
                case "back1": SeekRel(-1); break;
                case "fwd1": SeekRel(1); break;
                case "back10": SeekRel(-10); break;
                // mpv's frame-step and frame-back-step move by exactly one frame and leave
                // playback paused.
                case "frame-back": if (_loaded) Command("frame-back-step"); break;
                case "frame-fwd": if (_loaded) Command("frame-step"); break;
                case "vol-up": SetVolume(_volume + 5); break;
                case "vol-down": SetVolume(_volume - 5); break;
                // _muted still holds the state from before this toggle, so when un-muting the
                // message shows the volume, and when muting it says "Silenciado".
                case "mute": Set("mute", _muted ? "no" : "yes"); Osd(_muted ? string.Format("Volumen {0:0} %", _volume) : "Silenciado"); break;
                // M pone un marcador; Mayús+M abre la lista.
                case "marker-add": AddMarker(); break;
                case "markers": ToggleSide(SidePanel.Mode.Markers); break;
                case "marker-prev": JumpMarker(-1); break;
                case "marker-next": JumpMarker(1); break;
                case "fullscreen": ToggleFullscreen(); break;
                // Escape leaves fullscreen first; outside fullscreen it closes the side panel.
                case "escape": if (_fullscreen) ToggleFullscreen(); else { _side.Visible = false; UpdateButtons(); } break;
                case "start": if (_loaded) Command("seek", "0", "absolute+exact"); break;
                // "end" seeks to 100 percent of the file, which keep-open holds on its final
                // frame.
                case "end": if (_loaded) Command("seek", "100", "absolute-percent+exact"); break;
                case "slower": StepSpeed(-1); break;
                case "faster": StepSpeed(1); break;
                case "open": OpenDialog(); break;
                case "info": ToggleSide(SidePanel.Mode.Info); break;
                case "playlist": ToggleSide(SidePanel.Mode.Playlist); break;
                case "export": Export(); break;
                case "next": PlayIndex(_index + 1); break;
                case "prev": PlayIndex(_index - 1); break;
                case "loop":
                    _loop = !_loop;
                    // "inf" repeats the current file forever, and OnProperty checks _loop so it
                    // will not auto-advance while repeat is on.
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
                    // The empty string clears the whole audio filter chain.
                    Set("af", _boost ? BoostFilter : "");
                    Osd(_boost ? "Realzar audio: activado" : "Realzar audio: desactivado");
                    UpdateButtons();
                    break;
                case "about":
                    using (var dlg = new AboutDialog()) dlg.ShowDialog(this);
                    break;
                case "goto": GoToFrame(); break;
                case "mark-in": SetMark(true); break;
                case "mark-out": SetMark(false); break;
                case "mark-clear": ClearMarks(true); break;
                default:
                    // Digits become percentage seeks: "pct7" parses to 7 and seeks to 70 % of the
                    // file.
                    if (action.StartsWith("pct") && _loaded && int.TryParse(action.Substring(3), out int p))
                        Command("seek", (p * 10).ToString(Inv), "absolute-percent+exact");
                    break;
            }
        }

        private void TogglePlay()
        {
            if (!_loaded) { OpenDialog(); return; }
            // With keep-open the player sits paused and at EOF at the end, so pressing play there
            // restarts from 0 unless repeat is on.
            if (_paused && _eof && !_loop) Command("seek", "0", "absolute+exact");
            Set("pause", _paused ? "no" : "yes");
        }

        private void SeekRel(double s)
        {
            if (_loaded) Command("seek", s.ToString(Inv), "relative+exact");
        }

        private void SetVolume(double v)
        {
            // Result is rounded and clamped to 0–200: 197 + 5 gives 200 and 3 − 5 gives 0. The
            // message marks values above 100 as amplified.
            v = Math.Max(0, Math.Min(200, Math.Round(v)));
            Set("volume", v.ToString("0", Inv));
            if (_muted) Set("mute", "no");
            Osd(v > 100 ? string.Format("Volumen {0:0} % (amplificado)", v) : string.Format("Volumen {0:0} %", v));
        }

        private void SetSpeed(double s)
        {
            Set("speed", s.ToString(Inv));
            Osd("Velocidad " + s.ToString("0.##", Inv) + "×");
        }

        private void StepSpeed(int dir)
        {
            // For example, 1.5 is index 5, so faster gives 2.0 and faster again stays at 2.0; a
            // speed not in the table, such as 1.1, counts as 1.0 and steps to 1.25 or 0.75.
            int idx = Array.FindIndex(Speeds, s => Math.Abs(s - _speed) < 0.001);
            if (idx < 0) idx = 3;
            SetSpeed(Speeds[Math.Max(0, Math.Min(Speeds.Length - 1, idx + dir))]);
        }

        private void ToggleSide(SidePanel.Mode mode)
        {
            // Pressing the same mode's key again closes the panel; pressing another mode switches
            // the panel's contents.
            if (_side.Visible && _side.Current == mode) _side.Visible = false;
            else { _side.Show(mode); _side.Visible = true; }
            UpdateButtons();
        }

        // ------------------------------------------------------- lista de vídeos

        private string Current => _index >= 0 && _index < _playlist.Count ? _playlist[_index] : null;

        // Abre los archivos en esta ventana (p. ej. los que llegan de una segunda instancia).
        public void OpenFromOutside(List<string> files)
        {
            // Restores a minimized window before it is activated, so the files passed in open in a
            // visible window.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            AddFiles(files, play: true);
        }

        private void OpenDialog(bool play = true)
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "Abrir video o audio",
                Filter = "Video y audio|" + string.Join(";", MediaExt.Select(e => "*." + e)) + "|Todos los archivos|*.*",
                Multiselect = true,
                InitialDirectory = Settings.Get("lastDir", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The folder of the first selected file becomes the next dialog's starting folder.
                Settings.Set("lastDir", Path.GetDirectoryName(dlg.FileNames[0]));
                AddFiles(dlg.FileNames.ToList(), play);
            }
        }

        private void AddFiles(List<string> files, bool play)
        {
            // Paths that no longer exist are dropped; new files go to the end, and with play set,
            // the first of them starts.
            files = files.Where(File.Exists).ToList();
            if (files.Count == 0) return;
            int first = _playlist.Count;
            _playlist.AddRange(files);
            RefreshPlaylist();
            if (play) PlayIndex(first);
        }

        /// <summary>
        /// Resets per-file state before loading: marks are cleared, and _fps is set to 0 so that
        /// frame features stay off until mpv reports the new container-fps. The file's markers and
        /// camera timecode are read before loadfile so the panel and counter already belong to the
        /// new path.
        /// </summary>
        private void PlayIndex(int i)
        {
            if (_mpv == null || i < 0 || i >= _playlist.Count) return;
            _index = i;
            _loaded = false; _eof = false;
            _frame = -1; _frameCount = 0; _fps = 0;
            ClearMarks(osd: false);
            LoadMarkers(_playlist[i]);
            string path = _playlist[i];
            _tc = MovTimecode.Read(path);
            Command("loadfile", path);
            // Unpauses, so a file opened while the player was paused still starts playing.
            Set("pause", "no");
            Text = Path.GetFileName(path) + " — FenviVio";
            RefreshPlaylist();
            UpdateButtons();
        }

        private void RemoveAt(int i)
        {
            if (i < 0 || i >= _playlist.Count) return;
            _playlist.RemoveAt(i);
            // Removing an entry above the current one shifts _index down: with index 3 current,
            // removing 1 makes it 2. Removing the current entry sets _index to -1 without stopping
            // mpv.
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
            var pb = _side.List;
            pb.BeginUpdate();
            pb.Items.Clear();
            foreach (string p in _playlist) pb.Items.Add(p);
            // Marks which row is playing; -1 marks none.
            pb.ActiveIndex = _index;
            pb.EndUpdate();
        }

        // ------------------------------------------------- arrastrar y soltar

        private void HookDrop(Control c)
        {
            c.AllowDrop = true;
            c.DragEnter += (s, e) =>
            {
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            };
            c.DragDrop += (s, e) =>
            {
                var data = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (data == null) return;
                var files = new List<string>();
                foreach (string p in data)
                {
                    // A dropped folder adds its top-level files with a media extension, sorted by
                    // path. A dropped file is kept whatever its extension, and AddFiles drops any
                    // that do not exist.
                    if (Directory.Exists(p))
                        files.AddRange(Directory.GetFiles(p).Where(x =>
                            MediaExt.Contains(Path.GetExtension(x).TrimStart('.').ToLowerInvariant())).OrderBy(x => x));
                    else
                        files.Add(p);
                }
                // The load is queued, so it runs after the drag-and-drop operation has returned to
                // the source.
                BeginInvoke(new Action(() => AddFiles(files, true)));
            };
            foreach (Control ch in c.Controls) HookDrop(ch);
        }

        // ---------------------------------------------------- exportar el tramo

        private void Export()
        {
            if (!_loaded || Current == null) { Osd("Abre primero un archivo"); return; }
            // se pausa para fijar el tramo
            Set("pause", "yes");

            string src = Current;
            ExportJob job;

            // The options dialog is used only for video with a known frame rate; audio-only files,
            // and video whose fps is still 0, get a plain M4A copy instead.
            if (_hasVideo && _fps > 0)
            {
                // ¿El video tiene transparencia (alpha)? Se ofrece exportarlo como PNG.
                string pix = (_mpv.Get("video-params/hw-pixelformat") ?? _mpv.Get("video-params/pixelformat") ?? "").ToLowerInvariant();
                bool hasAlpha = pix.StartsWith("yuva") || pix.StartsWith("gbrap") || pix.StartsWith("ya") ||
                                pix.Contains("rgba") || pix.Contains("bgra") || pix.Contains("argb") || pix.Contains("abgr");
                bool hasAudio = (_mpv.Get("aid") ?? "no") != "no";

                // Marks go in as 0-based frames, with -1 for an unset mark, the same encoding
                // SetMark uses.
                using (var dlg = new ExportOptionsDialog(src, _fps, _duration, TotalFrames, _markIn, _markOut, hasAlpha, hasAudio))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    job = dlg.Job;
                }
                Settings.Save();
            }
            else
            {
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
                    // El archivo original nunca se sobrescribe: siempre se exporta una copia.
                    if (string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(this, "Elige un nombre distinto al del archivo original.", "FenviVio");
                        return;
                    }
                    job = new ExportJob { Source = src, Kind = ExportKind.AudioM4a, Output = dlg.FileName, Duration = _duration };
                }
            }

            // Runs the job: Error null means success, and "cancelled" is a user cancel, which
            // shows no message.
            using (var dlg = new ExportDialog(job))
            {
                dlg.ShowDialog(this);
                if (dlg.Error == null)
                {
                    Osd("Guardado ✓");
                    // An image sequence writes into a folder, which is opened; a single file is
                    // selected in its folder.
                    if (job.Kind == ExportKind.Sequence)
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + job.Output + "\"");
                    else
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + job.Output + "\"");
                }
                else if (dlg.Error != "cancelled")
                {
                    MessageBox.Show(this, "Error al exportar:\n" + dlg.Error, "FenviVio",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ---------------------------------------------- marcas de tramo a mano
        // Mayús+I / Mayús+O marcan el inicio y el fin del tramo; Mayús+X los borra.
        // Con las dos marcas puestas, exportar solo tendrá la parte comprendida entre ambas.

        private long TotalFrames => _frameCount > 0 ? _frameCount : (long)Math.Round(_duration * _fps);

        // Fotograma sobre el que está la cabeza (los fotogramas se numeran desde 0,
        // como en la exportación con ffmpeg).
        private long CurrentFrame
        {
            // The 0.01 absorbs a time just below a frame start: at 25 fps, 3.9996 s gives
            // floor(99.99 + 0.01) = 100. The result is clamped to the last frame, so 10.0 s in a
            // 250-frame file gives 249.
            get
            {
                long f = (long)Math.Floor(_time * _fps + 0.01);
                long total = TotalFrames;
                return total > 0 ? Math.Max(0, Math.Min(f, total - 1)) : Math.Max(0, f);
            }
        }

        private void SetMark(bool isIn)
        {
            if (!_loaded || !_hasVideo || _fps <= 0) { Osd("Abre primero un video"); return; }
            long f = CurrentFrame;
            if (isIn)
            {
                _markIn = f;
                // A new in point after the old out point drops the out point, and the reverse
                // holds below, so a set pair always has in ≤ out. For example, in at 100 with out
                // at 50 leaves only the in point.
                if (_markOut >= 0 && _markOut < f) _markOut = -1;   // la salida anterior ya no vale
            }
            else
            {
                _markOut = f;
                if (_markIn >= 0 && _markIn > f) _markIn = -1;      // la entrada anterior ya no vale
            }
            UpdateMarks();
            Osd((isIn ? "Entrada: fotograma " : "Salida: fotograma ") + (f + 1));
        }

        private void ClearMarks(bool osd)
        {
            bool hadAny = _markIn >= 0 || _markOut >= 0;
            _markIn = _markOut = -1;
            UpdateMarks();
            if (osd && hadAny) Osd("Tramo borrado");
        }

        /// <summary>
        /// The seek bar takes seconds: the in point at the start of its frame, the out point at the
        /// end of its frame. At 25 fps, in 0 and out 49 draw from 0 s to 2.0 s; NaN means no mark.
        /// </summary>
        private void UpdateMarks()
        {
            _seek.SetMarks(_markIn >= 0 && _fps > 0 ? _markIn / _fps : double.NaN,
                           _markOut >= 0 && _fps > 0 ? (_markOut + 1) / _fps : double.NaN);
        }

        /// <summary>Campo para escribir un fotograma a mano: «123», «00:01:23:12», «+5» o «-1».</summary>
        private void GoToFrame()
        {
            if (!CanMark()) return;
            long total = TotalFrames;
            string hint = string.Format("Fotograma (1 a {0}), timecode ({1}) o +5 / -5", total,
                FrameTc(0));
            using (var dlg = new MarkerNameDialog((CurrentFrame + 1).ToString(Inv), hint, "Ir a un fotograma"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                long? f = ParseFrame(dlg.Value);
                if (f == null) { Osd("No entendí ese fotograma"); return; }
                // Clamped into the file: "0" parses to -1 and becomes frame 0, and with an unknown
                // total only the lower bound applies.
                long frame = Math.Max(0, Math.Min(total > 0 ? total - 1 : long.MaxValue, f.Value));
                Set("pause", "yes");
                // Seeks to the start time of the target frame, with six decimals so high frame
                // rates do not round onto a neighbouring frame.
                Command("seek", (frame / _fps).ToString("0.000000", Inv), "absolute+exact");
                Osd(string.Format("Fotograma {0}", frame + 1));
            }
        }

        /// <summary>Convierte la entrada en un fotograma (base 0). Acepta número, timecode, «+5» y «-120».</summary>
        private long? ParseFrame(string s)
        {
            // Spaces are removed first. A leading "+" or "-" is a step from the current frame, a
            // bare number is a 1-based frame, and anything else is tried as a timecode.
            s = (s ?? "").Trim().Replace(" ", "");
            if (s.Length == 0) return null;
            if (s[0] == '+' || s[0] == '-')
            {
                if (long.TryParse(s.Substring(1), NumberStyles.None, Inv, out long d))
                    return CurrentFrame + (s[0] == '+' ? d : -d);
            }
            // número suelto = fotograma (1 a N, como en los marcadores)
            if (long.TryParse(s, NumberStyles.None, Inv, out long n)) return n - 1;
            // A timecode has 2 to 4 parts separated by ":", ";" or ".", filled from the right:
            // "12:05" becomes hours 0, minutes 0, seconds 12, frames 5.
            string[] p = s.Split(new[] { ':', ';', '.' });
            if (p.Length < 2 || p.Length > 4) return null;
            // The camera timecode's own rate and drop-frame flag take priority over the rounded
            // container fps.
            int fps = _tc != null ? _tc.Fps : (int)Math.Round(_fps);
            var v = new long[4];
            int off = 4 - p.Length;
            for (int i = 0; i < p.Length; i++)
                if (!long.TryParse(p[i], NumberStyles.None, Inv, out v[off + i])) return null;
            long frames = MovTimecode.ToFrames(v[0], v[1], v[2], v[3], fps, _tc != null && _tc.DropFrame);
            // A timecode at or after the camera start is read as camera time and made relative to
            // the file; an earlier value is left as a frame count from the file start.
            if (_tc != null && frames >= _tc.StartFrame) frames -= _tc.StartFrame;   // relativo al inicio
            return frames;
        }

        /// <summary>Timecode del fotograma f (tal cual vendrá en el exportado).</summary>
        private string FrameTc(long f)
        {
            // Without camera timecode, counting starts at 0, and when fps is still unknown 25 is
            // used so the string can still be built.
            if (_tc == null) return MovTimecode.Format(f, (int)Math.Round(_fps > 0 ? _fps : 25));
            return MovTimecode.Format(_tc.StartFrame + f, _tc.Fps, _tc.DropFrame);
        }

        // ----------------------------------------------------------- marcadores

        private void LoadMarkers(string path)
        {
            // Markers are stored per media path; loading replaces the whole list for the new file.
            _markers = MarkerStore.Load(path);
            RefreshMarkers();
        }

        private void SaveMarkers()
        {
            if (Current != null) MarkerStore.Save(Current, _markers);
        }

        /// <summary>
        /// Rebuilds the list from _markers, restores the requested selection if it is in range, and
        /// redraws the cues; with fps 0 no cues are drawn.
        /// </summary>
        private void RefreshMarkers(int select = -1)
        {
            var mb = _side.Markers;
            mb.BeginUpdate();
            mb.Items.Clear();
            foreach (var m in _markers) mb.Items.Add(m);
            if (select >= 0 && select < mb.Items.Count) mb.SelectedIndex = select;
            mb.EndUpdate();
            _side.RefreshMarkerHint();
            _seek.SetCues(_fps > 0 ? _markers.Select(m => m.Frame / _fps) : Enumerable.Empty<double>());
        }

        private bool CanMark()
        {
            if (_loaded && _hasVideo && _fps > 0) return true;
            Osd("Abre primero un video");
            return false;
        }

        private void AddMarker()
        {
            if (!CanMark()) return;
            long f = CurrentFrame;
            // Only one marker is allowed per frame; a second M on the same frame just names the
            // one already there.
            int at = _markers.FindIndex(m => m.Frame == f);
            if (at >= 0) { Osd("Ya hay un marcador aquí: " + _markers[at].Name); return; }
            int n = 1;
            while (_markers.Any(m => m.Name == "Marcador " + n)) n++;
            var marker = new Marker { Frame = f, Name = "Marcador " + n };
            _markers.Add(marker);
            // The list is kept sorted by frame, so list order is time order, which JumpMarker's
            // searches rely on.
            _markers.Sort((a, b) => a.Frame.CompareTo(b.Frame));
            SaveMarkers();
            RefreshMarkers(_markers.IndexOf(marker));
            Osd(string.Format("{0}  ·  fotograma {1}", marker.Name, f + 1));
        }

        private void GoToMarker(int i)
        {
            if (i < 0 || i >= _markers.Count || !_loaded || _fps <= 0) return;
            Set("pause", "yes");
            Command("seek", (_markers[i].Frame / _fps).ToString("0.000000", Inv), "absolute+exact");
            // Keeps the list selection in step when the jump comes from a key or the seek bar
            // rather than from the list.
            if (_side.Markers.SelectedIndex != i && i < _side.Markers.Items.Count) _side.Markers.SelectedIndex = i;
        }

        private void JumpMarker(int dir)
        {
            if (!CanMark()) return;
            if (_markers.Count == 0) { Osd("No hay marcadores (pulsa M para poner uno)"); return; }
            long f = CurrentFrame;
            // Strict comparisons mean that when the playhead sits on a marker, the jump goes to
            // the marker before or after it, not the same one.
            int i = dir > 0 ? _markers.FindIndex(m => m.Frame > f) : _markers.FindLastIndex(m => m.Frame < f);
            if (i < 0) { Osd(dir > 0 ? "No hay más marcadores adelante" : "No hay más marcadores atrás"); return; }
            GoToMarker(i);
            Osd(_markers[i].Name);
        }

        private void RenameMarker(int i)
        {
            if (i < 0 || i >= _markers.Count) return;
            var m = _markers[i];
            using (var dlg = new MarkerNameDialog(m.Name,
                       string.Format("Fotograma {0}   ·   {1}", m.Frame + 1, FrameTc(m.Frame)), "Nombre del marcador"))
            {
                // Cancel or an empty name keeps the old name, and nothing is saved.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
                m.Name = dlg.Value;
            }
            SaveMarkers();
            RefreshMarkers(i);
        }

        private void RemoveMarker(int i)
        {
            if (i < 0 || i >= _markers.Count) return;
            string name = _markers[i].Name;
            _markers.RemoveAt(i);
            SaveMarkers();
            // Selects the marker that moved into the removed slot, or the new last one; when the
            // list becomes empty this gives -1, which selects nothing.
            RefreshMarkers(Math.Min(i, _markers.Count - 1));
            Osd("Marcador borrado: " + name);
        }

        private void ClearAllMarkers()
        {
            if (_markers.Count == 0) return;
            // The default button is No, so pressing Enter does not delete.
            if (MessageBox.Show(this, string.Format("¿Borrar los {0} marcadores de este archivo?", _markers.Count),
                    "FenviVio", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;
            _markers.Clear();
            SaveMarkers();
            RefreshMarkers();
        }

        private void ExportMarkers()
        {
            if (_markers.Count == 0 || Current == null || !CanMark()) return;
            string src = Current;
            using (var dlg = new SaveFileDialog
            {
                Title = "Exportar marcadores",
                Filter = "XML para DaVinci Resolve y Premiere Pro (*.xml)|*.xml|EDL de marcadores para DaVinci Resolve (*.edl)|*.edl",
                FilterIndex = Settings.Get("markerFormat", "1") == "2" ? 2 : 1,
                FileName = Path.GetFileNameWithoutExtension(src) + "_marcadores",
                InitialDirectory = Path.GetDirectoryName(src),
                OverwritePrompt = true,
                AddExtension = true
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                bool edl = dlg.FilterIndex == 2;
                // The chosen format is remembered, and the dialog opens on it next time.
                Settings.Set("markerFormat", edl ? "2" : "1");

                // A property that is missing or unparsable leaves 0, and the defaults below then
                // apply: 1920×1080, 2 channels, 48000 Hz.
                int.TryParse(Get("video-params/w"), out int w);
                int.TryParse(Get("video-params/h"), out int h);
                int.TryParse(Get("audio-params/channel-count"), out int ch);
                int.TryParse(Get("audio-params/samplerate"), out int sr);
                var clip = new MarkerClip {
                    Path = src,
                    Fps = _fps,
                    Frames = TotalFrames,
                    Width = w > 0 ? w : 1920,
                    Height = h > 0 ? h : 1080,
                    HasAudio = (Get("aid") ?? "no") != "no",
                    AudioChannels = ch > 0 ? ch : 2,
                    SampleRate = sr > 0 ? sr : 48000,
                    // Timecode real de la cámara + la escala propia del archivo.
                    SourceTcFrame = _tc?.StartFrame ?? 0,
                    SourceTcFps = _tc?.Fps ?? 0,
                    SourceTcDrop = _tc?.DropFrame ?? false
                };
                try
                {
                    string path = dlg.FileName;
                    if (edl) MarkerExport.WriteEdl(path, clip, _markers);
                    else MarkerExport.WriteXml(path, clip, _markers);
                    Osd("Marcadores exportados ✓");
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "No se han podido exportar los marcadores:\n" + ex.Message,
                        "FenviVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // -------------------------------------------------------- interfaz / vista

        private string Get(string p) { return _mpv.Get(p); }

        public static string FormatTime(double s)
        {
            // NaN, infinite and negative values show as 00:00. The hours field appears only from
            // one hour up: 3725.9 s gives 1:02:05 and 65 s gives 01:05.
            if (double.IsNaN(s) || double.IsInfinity(s) || s < 0) s = 0;
            var t = TimeSpan.FromSeconds(Math.Floor(s));
            return t.Hours > 0
                ? string.Format("{0}:{1:00}:{2:00}", t.Hours, t.Minutes, t.Seconds)
                : string.Format("{0:00}:{1:00}", t.Minutes, t.Seconds);
        }

        private void UpdateTimeUi()
        {
            _seek.SetState(_time, _duration);
            _lblTime.SetText(FormatTime(_time) + "  /  " + FormatTime(_duration));

            if (_loaded && _hasVideo && _fps > 0)
            {
                // Uses TotalFrames and the same floor-plus-0.01 rule as CurrentFrame, so the
                // counter agrees with the frame that marks and markers take.
                long total = TotalFrames;
                long f = (long)Math.Floor(_time * _fps + 0.01);
                if (total > 0) f = Math.Min(f, total - 1);
                string tc = _tc != null
                    ? MovTimecode.Format(_tc.StartFrame + f, _tc.Fps, _tc.DropFrame)
                    : MovTimecode.Format(f, (int)Math.Round(_fps));
                _lblFrame.SetText(string.Format("Fotograma {0} / {1}    {2}", f + 1, total, tc));
            }
            else
            {
                _lblFrame.SetText("");
            }
        }

        private void UpdateButtons()
        {
            // Shows the pause glyph only while a file is loaded and playing.
            _btnPlay.Glyph = _paused || !_loaded ? Glyph.Play : Glyph.Pause;
            _btnMute.Glyph = _muted || _volume <= 0 ? Glyph.Mute : Glyph.Volume;
            _btnLoop.Toggled = _loop;
            _btnBoost.Toggled = _boost;
            _btnInfo.Toggled = _side.Visible && _side.Current == SidePanel.Mode.Info;
            _btnList.Toggled = _side.Visible && _side.Current == SidePanel.Mode.Playlist;
            _btnMarkers.Toggled = _side.Visible && _side.Current == SidePanel.Mode.Markers;
            // Prev needs an entry before the current one, and Next an entry after it; both are
            // disabled when nothing is current.
            _btnPrev.Enabled = _index > 0;
            _btnNext.Enabled = _index >= 0 && _index < _playlist.Count - 1;
            _btnFrameBack.Enabled = _btnFrameFwd.Enabled = _btnExport.Enabled = _loaded;
            _btnFull.Glyph = _fullscreen ? Glyph.ExitFullScreen : Glyph.FullScreen;
            _btnTheme.Glyph = Theme.Dark ? Glyph.Sun : Glyph.Moon;
        }

        // --------------------------------------------------------- panel de info

        private void RefreshInfo()
        {
            if (_mpv == null || Current == null)
            {
                // With no engine or no current file, the panel is emptied.
                _side.Info.SetRows(new (string, string)[0]);
                return;
            }
            var rows = new List<(string, string)>();
            var fi = new FileInfo(Current);
            // A row with a null value is a section heading ("Archivo", "Video", "Audio").
            rows.Add(("Archivo", null));
            rows.Add(("Nombre", fi.Name));
            rows.Add(("Carpeta", fi.DirectoryName));
            rows.Add(("Formato", FriendlyFormat(Get("file-format"), fi.Extension)));
            rows.Add(("Tamaño", FormatBytes(fi.Exists ? fi.Length : 0)));

            // The duration is read again straight from mpv, and the cached _duration is used when
            // that read fails or gives 0.
            double.TryParse(Get("duration"), NumberStyles.Float, Inv, out double dur);
            rows.Add(("Duración", FormatTime(dur > 0 ? dur : _duration)));

            if (_hasVideo)
            {
                rows.Add(("Video", null));
                rows.Add(("Códec", Get("video-codec") ?? Get("video-format")));
                string w = Get("video-params/w"), h = Get("video-params/h");
                if (w != null) rows.Add(("Resolución", w + " × " + h));
                if (double.TryParse(Get("container-fps"), NumberStyles.Float, Inv, out double fps))
                    rows.Add(("FPS", fps.ToString("0.###", Inv)));
                if (_frameCount > 0) rows.Add(("Fotogramas", _frameCount.ToString(Inv)));
                rows.Add(("Píxel", Get("video-params/hw-pixelformat") ?? Get("video-params/pixelformat")));
                rows.Add(("Color", Get("video-params/colormatrix")));
                if (_tc != null) rows.Add(("Timecode", MovTimecode.Format(_tc.StartFrame, _tc.Fps, _tc.DropFrame)));
                string hw = Get("hwdec-current");
                rows.Add(("Decodificación", string.IsNullOrEmpty(hw) || hw == "no" ? "Software (CPU)" : "Hardware (" + hw + ")"));
            }
            // The audio section appears only when mpv reports an audio codec.
            string ac = Get("audio-codec");
            if (ac != null)
            {
                rows.Add(("Audio", null));
                rows.Add(("Códec", ac));
                string sr = Get("audio-params/samplerate");
                if (sr != null) rows.Add(("Muestreo", sr + " Hz"));
                rows.Add(("Canales", Get("audio-params/channel-count")));
            }
            _side.Info.SetRows(rows);
        }

        private static string FriendlyFormat(string demuxer, string ext)
        {
            // mpv's demuxer name can list several names separated by commas, and only the first is
            // looked up: "mov,mp4,m4a" for a .mp4 file shows "MP4  (QuickTime / MPEG-4)".
            string d = (demuxer ?? "").Split(',')[0];
            var names = new Dictionary<string, string>
            {
                { "mov", "QuickTime / MPEG-4" }, { "matroska", "Matroska / WebM" }, { "avi", "AVI" },
                { "mxf", "MXF" }, { "wav", "WAV" }, { "aiff", "AIFF" }, { "mp3", "MP3" }, { "flac", "FLAC" },
                { "ogg", "Ogg" }, { "asf", "Windows Media" }, { "mpegts", "MPEG-TS" }, { "mpeg", "MPEG-PS" },
                { "flv", "Flash Video" }, { "gif", "GIF" }
            };
            string name = names.TryGetValue(d, out string n) ? n : d;
            string e = (ext ?? "").TrimStart('.').ToUpperInvariant();
            return string.IsNullOrEmpty(e) ? name : e + "  (" + name + ")";
        }

        private static string FormatBytes(long n)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double d = n;
            int i = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB: 500 gives "500 B"
            // and 1536 gives "1.5 KB".
            while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
            return d.ToString(i == 0 ? "0" : "0.0", Inv) + " " + u[i];
        }

        private void OnThemeChanged()
        {
            BackColor = Theme.Bg;
            Theme.ApplyTitleBar(this);
            UpdateButtons();
            Invalidate(true);
        }

        // ------------------------------------------------------- pantalla completa

        private void ToggleFullscreen()
        {
            if (!_fullscreen)
            {
                _prevState = WindowState;
                // When the window is maximized, its restore rectangle is saved instead of the
                // maximized bounds, so leaving fullscreen and then un-maximizing returns to the
                // earlier size.
                _prevBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                _fullscreen = true;
                FormBorderStyle = FormBorderStyle.None;
                // The state must be Normal before the bounds are set to the whole screen, because
                // a maximized window would ignore the new bounds.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
                Set("cursor-autohide", "1200");
            }
            else
            {
                _fullscreen = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                // Bounds are set before WindowState, so a window that was maximized keeps its old
                // normal rectangle underneath.
                Bounds = _prevBounds;
                WindowState = _prevState;
                // CheckIdle may have hidden the bar while in fullscreen, so it is shown again
                // here.
                _bar.Visible = true;
                Set("cursor-autohide", "no");
            }
            UpdateButtons();
        }

        private void CheckIdle()
        {
            var pos = Cursor.Position;
            // Cursor movement is detected by comparing positions on each 200 ms tick.
            if (pos != _lastMouse) { _lastMouse = pos; _lastMove = DateTime.Now; }
            if (!_fullscreen) return;

            // The bar counts as near when the cursor is within the bar's height plus a 40-unit
            // margin of the bottom of the screen.
            bool nearBar = pos.Y > Bounds.Bottom - _bar.Height - Ui.S(40);
            // The bar hides only after 2.5 s without mouse movement while playing, away from the
            // bottom edge and not during a seek-bar drag.
            bool idle = (DateTime.Now - _lastMove).TotalMilliseconds > 2500 && !_paused && !nearBar && !_seek.Dragging;
            // Visible is assigned only when it must change, which avoids a layout pass on every
            // tick.
            if (_bar.Visible == idle) _bar.Visible = !idle;
        }

        // -------------------------------------------------- teclas del formulario

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Si el foco está en la lista de vídeos o en la de marcadores, Enter/Supr/F2
            // y las flechas arriba/abajo las gestionan ellas.
            if (ActiveControl is PlaylistBox || ActiveControl is MarkerBox)
            {
                // These keys are returned to the base handling so that the focused list can use
                // them to play, delete, rename and move its selection.
                switch (keyData)
                {
                    case Keys.Return:
                    case Keys.Delete:
                    case Keys.F2:
                    case Keys.Up:
                    case Keys.Down:
                        return base.ProcessCmdKey(ref msg, keyData);
                }
            }
            string action = KeyToAction(keyData);
            // A mapped key is consumed, so controls such as the buttons never see Space or the
            // arrow keys.
            if (action != null) { Dispatch(action); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// This table must match MpvKeys so that a key does the same thing whether the form or the
        /// video surface has focus; F11, plus, Ctrl+O and Ctrl+S exist only here.
        /// </summary>
        private static string KeyToAction(Keys k)
        {
            switch (k)
            {
                case Keys.Space: case Keys.K: return "toggle";
                case Keys.Left: return "back5";
                case Keys.Right: return "fwd5";
                case Keys.Left | Keys.Shift: return "back1";
                case Keys.Right | Keys.Shift: return "fwd1";
                case Keys.J: return "back10";
                case Keys.Oemcomma: return "frame-back";
                case Keys.OemPeriod: return "frame-fwd";
                case Keys.Up: return "vol-up";
                case Keys.Down: return "vol-down";
                case Keys.M | Keys.Control: return "mute";
                case Keys.M: return "marker-add";
                case Keys.M | Keys.Shift: return "markers";
                case Keys.Left | Keys.Control: return "marker-prev";
                case Keys.Right | Keys.Control: return "marker-next";
                case Keys.Return: case Keys.F: case Keys.F11: return "fullscreen";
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
                case Keys.G: case Keys.G | Keys.Control: return "goto";
                case Keys.I | Keys.Shift: return "mark-in";
                case Keys.O | Keys.Shift: return "mark-out";
                case Keys.X | Keys.Shift: return "mark-clear";
                default:
                    // Only unmodified digits reach this point, from the top row or the keypad; D7
                    // or NumPad7 gives "pct7".
                    if (k >= Keys.D0 && k <= Keys.D9) return "pct" + (k - Keys.D0);
                    if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "pct" + (k - Keys.NumPad0);
                    return null;
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Over the side panel the wheel is left to scroll the list and does not change volume.
            if (_side.Visible && _side.Bounds.Contains(PointToClient(Cursor.Position))) return;
            SetVolume(_volume + (e.Delta > 0 ? 5 : -5));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Settings.Set("volume", _volume.ToString("0", Inv));
            Settings.Set("boost", _boost ? "1" : "0");
            Settings.Set("theme", Theme.Dark ? "dark" : "light");
            Settings.Save();
            _idleTimer.Stop();
            var m = _mpv;
            // _mpv is cleared before Dispose, so any late Command or Set call from a pending event
            // finds null and does nothing.
            _mpv = null;
            m?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
