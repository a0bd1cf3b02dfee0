/*
 * Wraps libmpv through P/Invoke. The constructor creates the handle, options go in through
 * SetOption, and Initialize then starts a background thread that blocks in mpv_wait_event. That
 * thread decodes each event from raw memory into managed values and posts it to the given
 * SynchronizationContext, or raises it on the event thread when none was given. Commands and
 * properties cross as NUL-terminated UTF-8 buffers. Dispose stops the loop, waits briefly for it
 * and destroys the handle; callbacks still queued after that are dropped.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace FenviVio {
    // libmpv's mpv_format.
    internal enum MpvFormat { None = 0, String = 1, OsdString = 2, Flag = 3, Int64 = 4, Double = 5, Node = 6, NodeArray = 7, NodeMap = 8, ByteArray = 9 }

    // Mínimo contacto con libmpv-2.dll.
    internal sealed class Mpv : IDisposable {
        private const string Lib = "libmpv-2.dll";
        /// <summary>
        /// Passed to Observe and used again to decode each property-change payload.
        /// </summary>
        public const int FormatString = 1, FormatFlag = 3, FormatInt64 = 4, FormatDouble = 5;
        // Eventos libmpv (mpv_event_id)
        private const int EvShutdown = 1, EvStartFile = 6, EvEndFile = 7, EvFileLoaded = 8;
        private const int EvClientMessage = 16;
        private const int EvVideoReconfig = 17, EvPlaybackRestart = 21, EvPropertyChange = 22;
        // motivos de fin
        public const int EndEof = 0, EndStop = 2, EndQuit = 3, EndError = 4;

        /// <summary>
        /// Zero once disposed; Command, Set and Get check it and return -1 or null, while SetOption
        /// and Observe do not.
        /// </summary>
        private IntPtr _h;
        private readonly SynchronizationContext _ctx;
        private Thread _thread;
        /// <summary>
        /// Written by Dispose and read by the event thread and posted callbacks, hence volatile.
        /// </summary>
        private volatile bool _closing;

        public event Action<string, object> PropertyChanged;
        public event Action<int, int> EndFile;            // (motivo, error)
        public event Action FileLoaded;
        public event Action StartFile;                    // archivo abierto: seguir en el hilo de UI
        public event Action VideoReconfig;                // salida de vídeo lista tras un arranque
        public event Action PlaybackRestart;
        public event Action<string[]> ClientMessage;      // mensaje recibido de un script
        public event Action Shutdown;

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_create();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_initialize(IntPtr ctx);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_terminate_destroy(IntPtr ctx);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_set_option_string(IntPtr ctx, byte[] name, byte[] data);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_set_property_string(IntPtr ctx, byte[] name, byte[] data);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_get_property_string(IntPtr ctx, byte[] name);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_free(IntPtr data);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_command(IntPtr ctx, IntPtr[] args);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_observe_property(IntPtr ctx, ulong userdata, byte[] name, int format);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_wakeup(IntPtr ctx);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_error_string(int error);

        /// <summary>
        /// A null context makes every event run directly on the event thread.
        /// </summary>
        public Mpv(SynchronizationContext ctx) {
            _ctx = ctx;
            _h = mpv_create();
            if (_h == IntPtr.Zero) throw new InvalidOperationException("No se pudo crear el motor de reproducción (libmpv).");
        }

        public static string ErrorString(int code) {
            return FromUtf8(mpv_error_string(code));
        }

        public void SetOption(string name, string value) {
            // The libmpv return code is discarded.
            mpv_set_option_string(_h, Utf8(name), Utf8(value));
        }

        public void Initialize() {
            var err = mpv_initialize(_h);
            // The event thread starts only after a successful initialisation.
            if (err < 0) throw new InvalidOperationException("libmpv: " + ErrorString(err));
            // A background thread does not keep the process alive.
            _thread = new Thread(EventLoop) { IsBackground = true, Name = "mpv-events" };
            _thread.Start();
        }

        public int Command(params string[] args) {
            if (_h == IntPtr.Zero) return -1;
            // The extra slot stays zero as the NULL terminator mpv_command expects.
            var ptrs = new IntPtr[args.Length + 1];
            try {
                for (int i = 0; i < args.Length; i++) ptrs[i] = AllocUtf8(args[i]);
                return mpv_command(_h, ptrs);
            } finally {
                for (int i = 0; i < args.Length; i++)
                    if (ptrs[i] != IntPtr.Zero) Marshal.FreeHGlobal(ptrs[i]);
            }
        }

        public int Set(string name, string value) {
            return _h == IntPtr.Zero ? -1 : mpv_set_property_string(_h, Utf8(name), Utf8(value));
        }

        public string Get(string name) {
            if (_h == IntPtr.Zero) return null;
            var p = mpv_get_property_string(_h, Utf8(name));
            if (p == IntPtr.Zero) return null;
            // The string belongs to libmpv, so it is copied first and then released with mpv_free.
            try { return FromUtf8(p); } finally { mpv_free(p); }
        }

        public void Observe(string name, int format) {
            // Userdata is always 0; results arrive through PropertyChanged keyed by name.
            mpv_observe_property(_h, 0, Utf8(name), format);
        }

        private void Post(Action a) {
            if (_ctx != null) _ctx.Post(delegate {
                // Drops callbacks that run after Dispose has begun, so handlers never see a
                // torn-down player.
                if (!_closing) a();
            }, null);
            else a();
        }

        private void EventLoop() {
            while (!_closing) {
                // A timeout of -1 waits with no limit; Dispose's mpv_wakeup is what returns it.
                IntPtr ev = mpv_wait_event(_h, -1);
                if (_closing) break;
                // The event id is at offset 0 and the data pointer at 16, after the error and
                // 64-bit userdata fields.
                int id = Marshal.ReadInt32(ev);
                IntPtr data = Marshal.ReadIntPtr(ev, 16);
                switch (id) {
                    case EvShutdown:
                        // The loop returns after shutdown, ending the thread.
                        Post(delegate { if (Shutdown != null) Shutdown(); });
                        return;
                    case EvPropertyChange: {
                        // Name, format and data pointer are read here and copied into managed
                        // values before posting, since libmpv may reuse the event memory on the
                        // next wait.
                        string name = FromUtf8(Marshal.ReadIntPtr(data, 0));
                        int fmt = Marshal.ReadInt32(data, 8);
                        IntPtr d = Marshal.ReadIntPtr(data, 16);
                        // Stays null when libmpv sends no data or a format not listed below.
                        object v = null;
                        if (d != IntPtr.Zero) {
                            switch (fmt) {
                                case FormatString: v = FromUtf8(Marshal.ReadIntPtr(d)); break;
                                case FormatFlag: v = Marshal.ReadInt32(d) != 0; break;
                                case FormatInt64: v = Marshal.ReadInt64(d); break;
                                // The raw eight bytes are reinterpreted as a double, not
                                // converted.
                                case FormatDouble: v = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d)); break;
                            }
                        }
                        Post(delegate { if (PropertyChanged != null) PropertyChanged(name, v); });
                        break;
                    }
                    case EvEndFile: {
                        // The end reason and error code are the first two ints of the end-file
                        // payload.
                        int reason = Marshal.ReadInt32(data, 0);
                        int error = Marshal.ReadInt32(data, 4);
                        Post(delegate { if (EndFile != null) EndFile(reason, error); });
                        break;
                    }
                    case EvFileLoaded:
                        Post(delegate { if (FileLoaded != null) FileLoaded(); });
                        break;
                    case EvStartFile:
                        Post(delegate { if (StartFile != null) StartFile(); });
                        break;
                    case EvVideoReconfig:
                        Post(delegate { if (VideoReconfig != null) VideoReconfig(); });
                        break;
                    case EvPlaybackRestart:
                        Post(delegate { if (PlaybackRestart != null) PlaybackRestart(); });
                        break;
                    case EvClientMessage: {
                        // The argument count is at offset 0 and the pointer to the string array at
                        // 8.
                        int n = Marshal.ReadInt32(data, 0);
                        IntPtr p = Marshal.ReadIntPtr(data, 8);
                        var args = new string[n];
                        for (int i = 0; i < n; i++) args[i] = FromUtf8(Marshal.ReadIntPtr(p, i * IntPtr.Size));
                        Post(delegate { if (ClientMessage != null) ClientMessage(args); });
                        break;
                    }
                }
            }
        }

        public void Dispose() {
            if (_h == IntPtr.Zero) return;
            _closing = true;
            mpv_wakeup(_h);
            // Joining is skipped when Dispose runs on the event thread itself, which would
            // otherwise wait on itself; elsewhere it waits at most 2 seconds.
            if (_thread != null && !ReferenceEquals(_thread, Thread.CurrentThread)) _thread.Join(2000);
            mpv_terminate_destroy(_h);
            _h = IntPtr.Zero;
        }

        private static byte[] Utf8(string s) {
            // The extra byte is left zero as the NUL terminator.
            var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
            Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
            return b;
        }
        private static IntPtr AllocUtf8(string s) {
            var b = Utf8(s);
            var p = Marshal.AllocHGlobal(b.Length);
            Marshal.Copy(b, 0, p, b.Length);
            return p;
        }
        private static string FromUtf8(IntPtr p) {
            if (p == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            var b = new byte[len];
            Marshal.Copy(p, b, 0, len);
            return Encoding.UTF8.GetString(b);
        }
    }
}
