using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using FenviVio;
using Xunit;
using static Player;

// One test a job, through MainForm and the classes it hands the work to.
public class JobTests
{
    [Fact]
    public void SecondStartHandsItsFilesToTheFirst()
    {
        var first = new TcpListener(IPAddress.Loopback, 47613);
        first.Start();
        try
        {
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "otro.mov" } });
            using (var c = first.AcceptTcpClient())
            using (var r = new StreamReader(c.GetStream()))
                Assert.Equal(Path.GetFullPath("otro.mov"), r.ReadLine());
        }
        finally { first.Stop(); }
    }

    [Fact]
    public void ExportWritesTheRangeAsNumberedImagesWithItsWav()
    {
        EngineLoader.Dir = AppDomain.CurrentDomain.BaseDirectory;
        string output = Path.Combine(TempDir(), "clip");
        var job = new ExportJob { Source = Clip, Kind = ExportKind.Sequence, Output = output, BaseName = "clip", Format = ImageFormat.All[0], Wav = true, FirstFrame = 10, LastFrame = 19, Fps = 25, Duration = 4, HasAudio = true };
        string error = "sin terminar";
        var exporter = new Exporter(job);
        using (var done = new System.Threading.ManualResetEventSlim())
        {
            exporter.Finished += e => { error = e; done.Set(); };
            exporter.Start();
            done.Wait(60000);
        }
        Assert.Null(error);
        Assert.Equal(Enumerable.Range(1, 10).Select(n => $"clip_{n:0000}.png").Concat(new[] { "clip.wav" }), Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n.EndsWith(".wav")).ThenBy(n => n));
    }
}
