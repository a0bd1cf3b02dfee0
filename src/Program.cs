/*
 * The start: one window per user. The first instance listens on a loopback port; a second start
 * sends its files there, one full path per line, and exits, and the first window opens them
 * through MainForm.OpenFromOutside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace FenviVio
{
    // Carpeta del motor: libmpv-2.dll y el ffmpeg.exe que trae dentro.
    internal static class EngineLoader
    {
        public static string Dir;
    }

    internal static class Program
    {
        private const int Port = 47613;

        [STAThread]
        private static void Main(string[] args)
        {
            // Full paths, because the running window may have another working folder.
            var files = args.Select(Path.GetFullPath).ToList();
            var listener = new TcpListener(IPAddress.Loopback, Port);
            try { listener.Start(); }
            catch (SocketException)
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, Port);
                    using (var w = new StreamWriter(client.GetStream()))
                        foreach (string f in files) w.WriteLine(f);
                }
                return;
            }
            EngineLoader.Dir = AppDomain.CurrentDomain.BaseDirectory;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm(files);
            // Connections wait in the backlog until the window exists to take their files.
            form.Load += (s, e) => new Thread(() =>
            {
                while (true)
                {
                    var list = new List<string>();
                    try
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var r = new StreamReader(client.GetStream()))
                            for (string line; (line = r.ReadLine()) != null;) list.Add(line);
                        form.BeginInvoke(new Action(() => form.OpenFromOutside(list)));
                    }
                    catch (Exception) { return; }
                }
            }) { IsBackground = true }.Start();
            Application.Run(form);
            listener.Stop();
        }
    }
}
