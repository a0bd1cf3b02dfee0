/*
 * Runs one export on a background thread. mpv encodes the source headlessly into a temporary .part
 * file or folder, and the optional WAV is then extracted with the engine's bundled ffmpeg. Only on
 * success is the temporary output moved over the final path. Progress and Finished are posted to
 * the synchronization context captured in the constructor, so creating the exporter on the UI
 * thread makes both run there. Cancel may be called from another thread: it sets a volatile flag
 * and stops the running mpv instance or ffmpeg process, and Run then reports the error text
 * cancelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FenviVio
{
    // Genera archivos nuevos a partir del original reproduciéndolo en mpv (sin ventana,
    // extremo a extremo) y, opcionalmente, la extracción del WAV con el ffmpeg local.
    // Nada de esto modifica nunca el archivo original.
    internal sealed class Exporter
    {
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        readonly ExportJob _job;
        /// <summary>
        /// Set only during Encode; Cancel sends it quit to stop encoding.
        /// </summary>
        Mpv _mpv;
        /// <summary>
        /// Held while the WAV extraction runs so Cancel can kill it.
        /// </summary>
        Process _ffmpeg;
        volatile bool _cancelled;
        readonly SynchronizationContext _ui;

        public event Action<double> Progress;     // 0..1
        public event Action<string> Finished;     // null si todo fue bien

        /// <summary>
        /// Must be created on the thread that should receive the events; with no context they are
        /// raised on the export thread.
        /// </summary>
        public Exporter(ExportJob job) { _job = job; _ui = SynchronizationContext.Current; }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "export" }.Start();
        }

        public void Cancel()
        {
            _cancelled = true;
            // Each stop has its own try, so a failure in one does not skip the other.
            try { if (_mpv != null) _mpv.Command("quit"); } catch { }
            try { if (_ffmpeg != null && !_ffmpeg.HasExited) _ffmpeg.Kill(); } catch { }
        }

        void Run()
        {
            var j = _job;
            bool seq = j.Kind == ExportKind.Sequence;
            // Escribimos primero en un directorio/archivo temporal y, solo al terminar
            // bien, lo movemos al sitio definitivo. Así nunca queda nada a medias.
            string temp = j.Output + ".part";
            string error = null;
            try
            {
                if (seq)
                {
                    // A leftover .part folder from an earlier run is removed so its old frames
                    // cannot mix with the new ones.
                    if (Directory.Exists(temp)) Directory.Delete(temp, true);
                    Directory.CreateDirectory(temp);
                }
                // When a WAV follows, encoding fills only 0–95 % of the bar; the rest is covered
                // by the final report of 1.0.
                error = Encode(seq ? Path.Combine(temp, j.BaseName + "_%04d." + j.Format.Ext) : temp,
                               j.Wav ? 0.95 : 1.0);
                // The WAV is written into the same temporary folder, so it moves together with the
                // images.
                if (error == null && !_cancelled && j.Wav)
                    error = ExtractWav(Path.Combine(temp, j.BaseName + ".wav"));
            }
            catch (Exception ex) { error = ex.Message; }

            // A cancel overrides any error, including one caused by stopping mpv or ffmpeg
            // mid-run.
            if (_cancelled) error = "cancelled";

            if (error == null)
            {
                try
                {
                    if (seq)
                    {
                        // An encode that ended without error but wrote no frames, or an empty
                        // file, still counts as a failure.
                        if (Directory.GetFiles(temp, "*." + j.Format.Ext).Length == 0)
                            throw new IOException("No se generó ninguna imagen.");
                        // The existing output is deleted only now, after a successful encode, and
                        // replaced by the temporary one.
                        if (Directory.Exists(j.Output)) Directory.Delete(j.Output, true);
                        Directory.Move(temp, j.Output);
                    }
                    else
                    {
                        if (!File.Exists(temp) || new FileInfo(temp).Length == 0)
                            throw new IOException("No se generó ningún archivo.");
                        // A failure in this MP4 post-processing does not fail the export.
                        if (j.Kind == ExportKind.Mp4) { try { Mp4Fix.FixLastFrameDuration(temp); } catch (Exception) { } }
                        if (File.Exists(j.Output)) File.Delete(j.Output);
                        File.Move(temp, j.Output);
                    }
                    Report(1.0);
                }
                catch (Exception ex) { error = ex.Message; }
            }

            // On any failure or cancel the partial output is removed.
            if (error != null)
            {
                try
                {
                    if (seq) { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
                    else File.Delete(temp);
                }
                catch { }
            }

            // Finished is raised at the end of every run, with null on success.
            Post(() => { if (Finished != null) Finished(error); });
        }

        // Reproduce el original sin salida visible y lo escribe con la configuración pedida.
        string Encode(string output, double scale)
        {
            var j = _job;
            string error = null;
            var done = new ManualResetEventSlim();
            // t1 falls back to one second past t0 so the progress division never uses a zero or
            // negative span, e.g. when Duration is 0.
            double t0 = j.SeekStart, t1 = j.SeekEnd > t0 ? j.SeekEnd : t0 + 1.0;

            try
            {
                _mpv = new Mpv(null);
                var m = _mpv;
                m.SetOption("o", output);
                m.SetOption("terminal", "no");
                m.SetOption("idle", "once");
                m.SetOption("keep-open", "no");
                if (j.IsRange)
                {
                    // Precise seeking starts output at the margin-adjusted time rather than at the
                    // nearest keyframe.
                    m.SetOption("hr-seek", "yes");
                    m.SetOption("start", j.SeekStart.ToString("0.######", Inv));
                    m.SetOption("end",   j.SeekEnd.ToString("0.######", Inv));
                }
                switch (j.Kind)
                {
                    case ExportKind.Mp4:
                        m.SetOption("audio-channels", "stereo");
                        m.SetOption("oac", "aac");
                        m.SetOption("oacopts", "b=192k");
                        m.SetOption("of", "mp4");
                        m.SetOption("ovc", "h264_mf");
                        m.SetOption("ovcopts", "rate_control=quality,quality=80");
                        // Width and height are rounded down to even values, e.g. 1921×1081 becomes
                        // 1920×1080, as the 4:2:0 NV12 format requires.
                        m.SetOption("vf", "lavfi=[scale=trunc(iw/2)*2:trunc(ih/2)*2,format=nv12]");
                        // Optimización para web y móviles (MOOV al principio)
                        m.SetOption("ofopts", "movflags=+faststart");
                        break;
                    case ExportKind.AudioM4a:
                        // Exportar solo el audio en contenedor M4A
                        m.SetOption("audio-channels", "stereo");
                        m.SetOption("oac", "aac");
                        m.SetOption("oacopts", "b=192k");
                        m.SetOption("of", "ipod");
                        m.SetOption("vid", "no"); // Eliminar video para exportación de solo audio
                        break;
                    case ExportKind.Sequence:
                        var f = j.Format;
                        m.SetOption("of", "image2");
                        m.SetOption("ofopts", "start_number=" + j.StartNumber.ToString(Inv));
                        m.SetOption("ovc", f.Encoder);
                        if (!string.IsNullOrEmpty(f.Opts)) m.SetOption("ovcopts", f.Opts);
                        // El formato de píxel explícito evita sorpresas y conserva la transparencia.
                        m.SetOption("vf", "lavfi=[format=" + (j.Alpha && f.Alpha ? f.PixAlpha : f.Pix) + "]");
                        m.SetOption("audio", "no");
                        break;
                }

                // Maps playback time onto the job's span: with 0.39–0.79 s, a time-pos of 0.59
                // reports 0.5, or 0.475 when scaled by 0.95.
                m.PropertyChanged += (name, v) =>
                {
                    if (name != "time-pos" || !(v is double t)) return;
                    Report(Math.Max(0, Math.Min(1, (t - t0) / (t1 - t0))) * scale);
                };
                m.EndFile += (reason, err) =>
                {
                    // An error end is an encoding error; any other reason ends the wait without
                    // one.
                    if (reason == Mpv.EndError) error = "Error de codificación: " + Mpv.ErrorString(err);
                    done.Set();
                };
                m.Shutdown += () => done.Set();   // seguro contra una codificación que no llega a empezar

                m.Initialize();
                m.Observe("time-pos", (int)MpvFormat.Double);
                // A negative result from loadfile is an mpv error code and aborts before the wait.
                int r = m.Command("loadfile", j.Source);
                if (r < 0) throw new InvalidOperationException(Mpv.ErrorString(r));
                // Blocks the export thread until the file ends or mpv shuts down.
                done.Wait();
            }
            finally
            {
                try { if (_mpv != null) _mpv.Dispose(); } catch { }
                // After this, Cancel no longer reaches an mpv instance.
                _mpv = null;
            }
            return error;
        }

        // WAV PCM de 24 bits con el ffmpeg que el motor trae dentro (nunca el del sistema).
        string ExtractWav(string output)
        {
            var j = _job;
            // When the engine folder is unknown, the path is just ffmpeg.exe, and the existence
            // check then looks in the working directory.
            string ffmpeg = Path.Combine(EngineLoader.Dir ?? "", "ffmpeg.exe");
            if (!File.Exists(ffmpeg)) return "No se encuentra ffmpeg.exe en la carpeta del motor.";

            // Times come from frame numbers: frames 10 to 19 at 25 fps give -ss 0.4 and -t 0.4.
            // -map 0:a:0 takes the first audio stream and writes it as 24-bit PCM.
            string args = "-hide_banner -loglevel error -nostdin -y "
                        + (j.IsRange ? "-ss " + (j.FirstFrame / j.Fps).ToString("0.######", Inv) + " " : "")
                        + "-i \"" + j.Source + "\" "
                        + (j.IsRange ? "-t " + ((j.LastFrame - j.FirstFrame + 1) / j.Fps).ToString("0.######", Inv) + " " : "")
                        + "-vn -map 0:a:0 -c:a pcm_s24le \"" + output + "\"";
            var psi = new ProcessStartInfo(ffmpeg, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
            };
            using (var p = _ffmpeg = Process.Start(psi))
            {
                // Stderr is read to the end before waiting so a full pipe cannot block the child.
                string err = _ffmpeg.StandardError.ReadToEnd();
                _ffmpeg.WaitForExit();
                // A killed process returns no error here; Run turns the cancel into its own
                // result.
                if (_cancelled) return null;
                if (_ffmpeg.ExitCode != 0) return "Error al guardar el audio WAV: " + err.Trim();
            }
            _ffmpeg = null;
            return null;
        }

        void Report(double p) { Post(() => { if (Progress != null) Progress(p); }); }
        /// <summary>
        /// Without a captured context the action runs inline on the calling thread.
        /// </summary>
        void Post(Action a) { if (_ui != null) _ui.Post(_ => a(), null); else a(); }
    }
}
