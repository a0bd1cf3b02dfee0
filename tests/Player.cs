using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using FenviVio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Test media made with ffmpeg.
static class Player
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "fenvivio-tests-" + Process.GetCurrentProcess().Id);

    // 25 fps video with audio and camera timecode 01:00:00:00, 4 s.
    public static string Clip => Media("clip.mov", "-f lavfi -i testsrc2=size=320x240:rate=25 -f lavfi -i sine=sample_rate=48000 -t 4 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest -timecode 01:00:00:00");
    public static string Second => Media("second.mp4", "-f lavfi -i testsrc=size=320x240:rate=25 -t 2 -c:v libx264 -pix_fmt yuv420p");
    public static string Tone => Media("tone.mp3", "-f lavfi -i sine -t 2 -c:a libmp3lame");
    public static string Alpha => Media("alpha.mov", "-f lavfi -i testsrc2=size=160x120:rate=25,format=rgba,geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a=128 -t 1 -c:v qtrle");

    public static string Media(string name, string args)
    {
        string path = Path.Combine(Dir, name);
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Dir);
        using (var p = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y " + args + " \"" + path + "\"") { UseShellExecute = false }))
            p.WaitForExit();
        return path;
    }

    public static string TempDir()
    {
        string d = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
