/*
 * Defines the image-sequence format catalogue, the ExportJob that carries every export setting,
 * and the modal options window that fills one. The window rebuilds its whole layout in Relayout
 * after any control change, showing sequence-only rows only for the image kind and the frame boxes
 * only for a partial range, then resizes itself to fit. Summary both renders the frame count line
 * and decides whether the range is valid. Accept reuses that check, asks before replacing an
 * existing output, stores the chosen defaults in Settings and exposes the finished job through Job
 * with DialogResult OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenviVio
{
    // Un formato de salida del catálogo de secuencias de imágenes.
    internal sealed class ImageFormat
    {
        /// <summary>
        /// Pix is the pixel format used normally and PixAlpha the one used when transparency is
        /// kept; Opts, when set, is passed to the encoder as its option string.
        /// </summary>
        public string Name, Ext, Encoder, Pix, PixAlpha, Opts;
        /// <summary>
        /// Formats with no PixAlpha, such as the JPG and DPX entries, cannot carry transparency.
        /// </summary>
        public bool Alpha { get { return PixAlpha != null; } }

        /// <summary>
        /// Settings store a format by its index in this array, so reordering entries changes which
        /// format a saved index selects.
        /// </summary>
        public static readonly ImageFormat[] All = new[]
        {
            new ImageFormat { Name = "PNG · 8 bits",      Ext = "png", Encoder = "png",    Pix = "rgb24",    PixAlpha = "rgba" },
            new ImageFormat { Name = "PNG · 16 bits",     Ext = "png", Encoder = "png",    Pix = "rgb48be",  PixAlpha = "rgba64be" },
            new ImageFormat { Name = "JPG · calidad máxima", Ext = "jpg", Encoder = "mjpeg", Pix = "yuvj444p", Opts = "flags=+qscale,global_quality=236" },
            new ImageFormat { Name = "TIFF · 8 bits",     Ext = "tif", Encoder = "tiff",   Pix = "rgb24",    PixAlpha = "rgba",   Opts = "compression_algo=lzw" },
            new ImageFormat { Name = "TIFF · 16 bits",    Ext = "tif", Encoder = "tiff",   Pix = "rgb48le",  PixAlpha = "rgba64le", Opts = "compression_algo=lzw" },
            new ImageFormat { Name = "DPX · 10 bits",     Ext = "dpx", Encoder = "dpx",    Pix = "gbrp10le" },
            new ImageFormat { Name = "EXR · half (16 bits float)", Ext = "exr", Encoder = "exr", Pix = "gbrpf32le", PixAlpha = "gbrapf32le", Opts = "compression=3,format=1" },
            new ImageFormat { Name = "EXR · float (32 bits)", Ext = "exr", Encoder = "exr", Pix = "gbrpf32le", PixAlpha = "gbrapf32le", Opts = "compression=3,format=2" },
            new ImageFormat { Name = "TGA · 8 bits",      Ext = "tga", Encoder = "targa",  Pix = "rgb24",    PixAlpha = "bgra",   Opts = "rle=1" },
        };
    }

    // Todo lo que se necesita para lanzar la exportación.
    internal sealed class ExportJob
    {
        public string Source;
        public ExportKind Kind;
        public string Output;          // archivo MP4 definitivo, o carpeta de la secuencia
        public string BaseName;        // nombre del clip sin extensión
        public ImageFormat Format;
        /// <summary>
        /// Whether the source has transparency; it is used only when the chosen format also
        /// supports it.
        /// </summary>
        public bool Alpha;
        public int StartNumber = 1;    // 1 ó 1001
        /// <summary>
        /// Set only for sequences from a source with audio; Accept enforces this.
        /// </summary>
        public bool Wav;
        public long FirstFrame = -1, LastFrame = -1;   // fotogramas del tramo, o -1 si es el completo
        public double Fps;
        public double Duration;        // duración completa del original, en segundos
        public bool HasAudio;
        /// <summary>
        /// A range needs a non-negative first frame, a last frame not before it and a positive
        /// frame rate; otherwise the whole file is exported.
        /// </summary>
        public bool IsRange { get { return FirstFrame >= 0 && LastFrame >= FirstFrame && Fps > 0; } }
        // Límites en segundos con un pequeño margen de fotograma, para que ningún fotograma de
        // los de interés quede fuera por el redondeo al acercarse a mpv.
        public double SeekStart { get { return IsRange ? (FirstFrame - 0.25) / Fps : 0; } }
        /// <summary>
        /// Example: frames 10 to 19 at 25 fps give 9.75 / 25 = 0.39 s to 19.75 / 25 = 0.79 s.
        /// </summary>
        public double SeekEnd   { get { return IsRange ? (LastFrame + 0.75) / Fps : Duration; } }
        /// <summary>
        /// Four-digit zero-padded counter, so frame 7 of clip.mov in PNG becomes clip_0007.png
        /// inside Output.
        /// </summary>
        public string Pattern { get { return Path.Combine(Output, BaseName + "_%04d." + Format.Ext); } }
    }

    // Ventana única de exportación: tipo, formato, numeración, rango y destino.
    internal sealed class ExportOptionsDialog : Form
    {
        /// <summary>
        /// Stays null unless Accept succeeds.
        /// </summary>
        public ExportJob Job { get; private set; }

        readonly Segmented _kind;
        readonly Segmented _numbering;
        readonly Segmented _range;
        readonly Dropdown _format;
        readonly NumberBox _from, _to;
        readonly CheckRow _wav;
        readonly FlatLabel _lblFormat, _lblNumbering, _lblRange, _lblDest, _lblFrom, _lblTo;
        readonly FlatLabel _summary, _hint, _dest, _alphaNote;
        readonly TextButton _change;
        readonly TextButton _ok, _cancel;
        readonly string _src;
        readonly double _fps, _duration;
        /// <summary>
        /// Frame count, at least 1, so an unknown or zero length still yields the range 1 to 1.
        /// </summary>
        readonly long _total;
        readonly bool _alpha, _hasAudio;
        string _mp4Path;                 // destino si es MP4
        string _seqParent;               // carpeta donde se creará la del secuencia

        public ExportOptionsDialog(string src, double fps, double duration, long totalFrames,
                                   long markIn, long markOut, bool alpha, bool hasAudio)
        {
            _src = src; _fps = fps; _duration = duration; _total = Math.Max(1, totalFrames);
            _alpha = alpha; _hasAudio = hasAudio;
            // The default MP4 goes next to the source with a _compatible suffix, so it does not
            // match the source path.
            _mp4Path = Path.Combine(Path.GetDirectoryName(src),
                                    Path.GetFileNameWithoutExtension(src) + "_compatible.mp4");
            _seqParent = Path.GetDirectoryName(src);

            Text = "Exportar";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Panel;
            Font = Ui.Body;
            // KeyPreview lets OnKeyDown see Enter and Escape before the focused control does.
            KeyPreview = true;
            ClientSize = new Size(Ui.S(520), Ui.S(560));

            _kind = new Segmented(new[] { "Vídeo MP4", "Secuencia de imágenes" });

            _lblFormat = Section("FORMATO");
            _format = new Dropdown();
            // Items are the catalogue names in array order, so the dropdown index and the
            // ImageFormat.All index coincide.
            _format.SetItems(Array.ConvertAll(ImageFormat.All, f => f.Name), 0);
            _alphaNote = new FlatLabel(Ui.Small, true) { Height = Ui.S(20) };

            _lblNumbering = Section("NUMERACIÓN");
            _numbering = new Segmented(new[] { "0001, 0002…", "1001, 1002…" });

            _lblRange = Section("RANGO");
            _range = new Segmented(new[] { "Completo", "Tramo" });
            _lblFrom = new FlatLabel(Ui.Body, false) { Height = Ui.S(28) }; _lblFrom.SetText("Desde el fotograma");
            _from = new NumberBox { Width = Ui.S(80) };
            _lblTo = new FlatLabel(Ui.Body, false) { Height = Ui.S(28) }; _lblTo.SetText("hasta el");
            _to = new NumberBox { Width = Ui.S(80) };
            _summary = new FlatLabel(Ui.Small, true) { Height = Ui.S(20) };
            _hint = new FlatLabel(Ui.Small, true) { Height = Ui.S(20) };
            _hint.SetText("Consejo: mientras revisas, marca la entrada con Mayús+I y la salida con Mayús+O.");

            _wav = new CheckRow("Guardar también el audio en un archivo WAV");

            _lblDest = Section("GUARDAR EN");
            _dest = new FlatLabel(Ui.Small, false) { Height = Ui.S(22) };
            _change = new TextButton("Cambiar…", false);
            _cancel = new TextButton("Cancelar", false);
            _ok = new TextButton("Exportar", true);

            Controls.AddRange(new Control[] { _kind,
                _lblFormat, _format, _alphaNote,
                _lblNumbering, _numbering,
                _lblRange, _range, _lblFrom, _from, _lblTo, _to, _summary, _hint,
                _wav,
                _lblDest, _dest, _change, _cancel, _ok });

            // Valores por defecto, recordados entre sesiones.
            _kind.Index = Settings.Get("export.kind", null) == "seq" ? 1 : 0;
            int fi;
            // A stored format index that does not parse or falls outside the catalogue reverts to
            // the first format.
            _format.Index = int.TryParse(Settings.Get("export.format", null), out fi) && fi >= 0 && fi < ImageFormat.All.Length ? fi : 0;
            _numbering.Index = Settings.Get("export.start", null) == "1001" ? 1 : 0;
            _wav.Checked = Settings.Get("export.wav", null) == "1";
            // Either mark alone selects the partial range; the missing end defaults to the clip's
            // first or last frame.
            bool partial = markIn >= 0 || markOut >= 0;
            _range.Index = partial ? 1 : 0;
            // The boxes are 1-based while marks are 0-based: markIn = -1 and markOut = 49 give 1
            // to 50.
            _from.Value = (markIn >= 0 ? markIn : 0) + 1;
            _to.Value = (markOut >= 0 ? markOut : _total - 1) + 1;

            // Every change re-runs the full layout, which also refreshes the summary line and the
            // destination path.
            _kind.Changed += i => Relayout();
            _range.Changed += i => Relayout();
            _format.Changed += i => Relayout();
            _numbering.Changed += i => Relayout();
            _from.ValueChanged += Relayout;
            _to.ValueChanged += Relayout;
            _change.Click += (s, e) => ChooseDestination();
            _cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            _ok.Click += (s, e) => Accept();

            // The first pass sizes the window and fills the labels before it is shown.
            Relayout();
        }

        static FlatLabel Section(string text)
        {
            var l = new FlatLabel(Ui.Small, true) { Height = Ui.S(20) };
            l.SetText(text);
            return l;
        }

        // ---- Estado derivado de los controles

        bool IsSeq { get { return _kind.Index == 1; } }
        /// <summary>
        /// Max guards against the dropdown reporting -1 when nothing is selected.
        /// </summary>
        ImageFormat Fmt { get { return ImageFormat.All[Math.Max(0, _format.Index)]; } }
        string BaseName { get { return Path.GetFileNameWithoutExtension(_src); } }
        /// <summary>
        /// For example, clip.mov exported as PNG goes into clip_PNG inside the chosen parent
        /// folder.
        /// </summary>
        string SeqFolder { get { return Path.Combine(_seqParent, BaseName + "_" + Fmt.Ext.ToUpperInvariant()); } }

        // ---- Disposición: se acomoda todo siempre que cambia algo, y la ventana se adapta

        void Relayout()
        {
            // Layout is suspended while every control is moved, then resumed and repainted once.
            SuspendLayout();
            int x = Ui.S(24), y = Ui.S(20), w = ClientSize.Width - x * 2;
            // Place stacks a control full-width at the running y and advances y by its height plus
            // gap. It also makes the control visible, so rows hidden in an earlier pass come back.
            void Place(Control c, int h, int gap) { c.Visible = true; c.SetBounds(x, y, w, h); y += h + gap; }

            Place(_kind, Ui.S(38), Ui.S(18));

            if (IsSeq)
            {
                Place(_lblFormat, Ui.S(20), Ui.S(4));
                Place(_format, Ui.S(36), Ui.S(2));
                // The note depends on both format and source, and it is empty when neither
                // supports transparency.
                string note = Fmt.Alpha
                    ? (_alpha ? "Se conservará la transparencia del vídeo." : "Admite transparencia (este vídeo no la tiene).")
                    : (_alpha ? "Este formato no guarda transparencia." : "");
                _alphaNote.SetText(note);
                Place(_alphaNote, Ui.S(20), Ui.S(12));
                Place(_lblNumbering, Ui.S(20), Ui.S(4));
                Place(_numbering, Ui.S(36), Ui.S(16));
            }
            else
            {
                Hide(_lblFormat, _format, _alphaNote, _lblNumbering, _numbering);
            }

            Place(_lblRange, Ui.S(20), Ui.S(4));
            Place(_range, Ui.S(36), Ui.S(10));
            if (_range.Index == 1)
            {
                // The from/to row is placed by hand, side by side, rather than through Place.
                _lblFrom.Visible = _from.Visible = _lblTo.Visible = _to.Visible = true;
                _lblFrom.Location = new Point(x, y + Ui.S(1));
                _from.Location = new Point(_lblFrom.Right + Ui.S(6), y + Ui.S(3));
                _lblTo.Location = new Point(_from.Right + Ui.S(10), y + Ui.S(1));
                _to.Location = new Point(_lblTo.Right + Ui.S(6), y + Ui.S(3));
                y += Ui.S(34);
            }
            else
            {
                Hide(_lblFrom, _from, _lblTo, _to);
            }
            // Only the text is needed here; validity is checked again in Accept.
            _summary.SetText(Summary(out _));
            Place(_summary, Ui.S(20), Ui.S(0));
            Place(_hint, Ui.S(20), Ui.S(12));

            // The WAV option is shown only for sequences from a source with audio, the same
            // condition Accept uses.
            if (IsSeq && _hasAudio)
            {
                Place(_wav, Ui.S(30), Ui.S(10));
            }
            else Hide(_wav);

            Place(_lblDest, Ui.S(20), Ui.S(4));
            // A fresh copy is passed because ModifyString lets MeasureText write the shortened
            // text into the string's own buffer.
            string path = string.Copy(IsSeq ? Path.Combine(SeqFolder, BaseName + "_####." + Fmt.Ext) : _mp4Path);
            // Una sola línea para el destino: si no cabe, se recorta la ruta por el medio
            // conservando la carpeta y el nombre.
            TextRenderer.MeasureText(path, _dest.Font, new Size(w - _change.Width - Ui.S(20), _dest.Height),
                TextFormatFlags.ModifyString | TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine);
            // The shortened text ends at the first null character, and the rest of the buffer
            // follows it.
            int end = path.IndexOf('\0');
            _dest.SetText(end >= 0 ? path.Substring(0, end) : path);
            _dest.Visible = true;
            _change.Location = new Point(x + w - _change.Width, y);
            _dest.SetBounds(x, y + (_change.Height - _dest.Height) / 2, w - _change.Width - Ui.S(10), _dest.Height);
            y += _change.Height + Ui.S(22);

            _ok.Location = new Point(x + w - _ok.Width, y);
            _cancel.Location = new Point(_ok.Left - _cancel.Width - Ui.S(10), y + (_ok.Height - _cancel.Height) / 2);

            // The window height follows the last row, so it grows or shrinks as sections appear
            // and disappear.
            ClientSize = new Size(ClientSize.Width, y + _ok.Height + Ui.S(18));
            ResumeLayout();
            Invalidate();
        }

        internal static void Hide(params Control[] cs)
        {
            foreach (Control c in cs) c.Visible = false;
        }

        // ---- Rango y nombres

        string Summary(out bool valid)
        {
            // The boxes hold 1-based frame numbers; a and b are the 0-based first and last frames,
            // defaulting to the whole clip.
            long a = 0, b = _total - 1;
            if (_range.Index == 1) { a = _from.Value - 1; b = _to.Value - 1; }
            // Valid needs 0 ≤ a ≤ b < total, so a start of 0 or an end beyond the clip fails.
            valid = a >= 0 && b >= a && b < _total;
            if (!valid) return string.Format("Indica fotogramas entre 1 y {0}.", _total);
            long n = b - a + 1;
            // The rate is rounded to a whole number, at least 1, so 23.976 becomes 24.
            int fps = Math.Max(1, (int)Math.Round(_fps));
            // For sequences the line also shows the first and last file numbers: 50 frames
            // numbered from 1001 run 1001 – 1050.
            string nums = IsSeq
                ? "  ·  " + (_numbering.Index == 1 ? 1001 : 1).ToString("0000", Inv) + " – " +
                  ((_numbering.Index == 1 ? 1001 : 1) + n - 1).ToString("0000", Inv)
                : "";
            return string.Format("{0} fotograma{1}  ·  {2}{3}", n, n == 1 ? "" : "s",
                                 MovTimecode.Format(n, fps), nums);
        }

        void ChooseDestination()
        {
            if (IsSeq)
            {
                // The chosen folder becomes the parent; SeqFolder is still created inside it.
                using (var d = new FolderBrowserDialog
                {
                    Description = "Carpeta donde se creará la secuencia",
                    SelectedPath = _seqParent, ShowNewFolderButton = true
                })
                    if (d.ShowDialog(this) == DialogResult.OK) _seqParent = d.SelectedPath;
            }
            else
            {
                // The overwrite prompt is off here because Accept asks before replacing an
                // existing file.
                using (var d = new SaveFileDialog
                {
                    Title = "Guardar copia MP4", Filter = "MP4|*.mp4",
                    FileName = Path.GetFileName(_mp4Path),
                    InitialDirectory = Path.GetDirectoryName(_mp4Path),
                    OverwritePrompt = false
                })
                    if (d.ShowDialog(this) == DialogResult.OK) _mp4Path = d.FileName;
            }
            // Refreshes the displayed destination.
            Relayout();
        }

        void Accept()
        {
            bool valid;
            // Only the out value is used; the returned text is ignored.
            Summary(out valid);
            if (!valid)
            {
                MessageBox.Show(this,
                    string.Format("El tramo debe estar entre los fotogramas 1 y {0}, y el inicio no puede ser mayor que el final.", _total),
                    "FenviVio");
                return;
            }
            var j = new ExportJob
            {
                Source = _src, Fps = _fps, Duration = _duration, Alpha = _alpha, HasAudio = _hasAudio,
                Kind = IsSeq ? ExportKind.Sequence : ExportKind.Mp4,
                Format = Fmt, BaseName = BaseName,
                StartNumber = _numbering.Index == 1 ? 1001 : 1,
                Wav = IsSeq && _hasAudio && _wav.Checked
            };
            // Converts the 1-based boxes back to 0-based frames; a full range leaves both at -1.
            if (_range.Index == 1) { j.FirstFrame = _from.Value - 1; j.LastFrame = _to.Value - 1; }

            if (IsSeq)
            {
                j.Output = SeqFolder;
                // Declining the replace prompt returns to the dialog with nothing saved.
                if (Directory.Exists(j.Output) &&
                    MessageBox.Show(this, "La carpeta «" + Path.GetFileName(j.Output) + "» ya existe.\n¿Quieres reemplazarla?",
                        "FenviVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            else
            {
                j.Output = _mp4Path;
                // Writing over the source is refused; the check compares resolved full paths
                // case-insensitively.
                if (string.Equals(Path.GetFullPath(_mp4Path), Path.GetFullPath(_src), StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "Elige un nombre distinto al del archivo original.", "FenviVio");
                    return;
                }
                if (File.Exists(_mp4Path) &&
                    MessageBox.Show(this, "«" + Path.GetFileName(_mp4Path) + "» ya existe.\n¿Quieres reemplazarlo?",
                        "FenviVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }

            // Se recuerdan las preferencias para la próxima vez.
            Settings.Set("export.kind", IsSeq ? "seq" : "mp4");
            // The format index is stored even for an MP4 export, so the choice carries over to the
            // next sequence.
            Settings.Set("export.format", _format.Index.ToString(Inv));
            Settings.Set("export.start", _numbering.Index == 1 ? "1001" : "1");
            Settings.Set("export.wav", _wav.Checked ? "1" : "0");

            // This is the only path that sets Job.
            Job = j; DialogResult = DialogResult.OK; Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape closes without a job; Enter runs the same checks as the Export button.
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            else if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Accept(); }
            base.OnKeyDown(e);
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.ApplyTitleBar(this); }

        /// <summary>
        /// Used so the stored index and the frame numbers do not depend on the user's culture.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;
    }
}
