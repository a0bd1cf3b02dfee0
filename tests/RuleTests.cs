using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FenviVio;
using Xunit;

// The rules that the jobs rest on.
public class RuleTests
{
    [Fact]
    public void TimecodeIsReadFromTmcdAndCountedWithAndWithoutDropFrame()
    {
        var tc = MovTimecode.Read(Player.Clip);
        Assert.Equal((90000L, 25, false), (tc.StartFrame, tc.Fps, tc.DropFrame));
        Assert.Null(MovTimecode.Read(Player.Second));
        Assert.Equal(107892, MovTimecode.ToFrames(1, 0, 0, 0, 30, true));
        Assert.Equal("00:10:00;00", MovTimecode.Format(17982, 30, true));
        Assert.Equal("00:01:00;02", MovTimecode.Format(1800, 30, true));
        Assert.Equal("00:01:12:00", MovTimecode.Format(1800, 25));
    }

    [Fact]
    public void SonyTimecodeIsReadFromTheRtmdSampleAtTheVideoRate()
    {
        byte[] Moov(uint chunk) => Box("moov",
            Box("trak", Box("mdia", Box("mdhd", N(0, 0, 0, 30000, 0)), Box("hdlr", N(0, 0), A("vide")),
                Box("minf", Box("stbl", Box("stts", N(0, 1, 10, 1001)))))),
            Box("trak", Box("mdia", Box("hdlr", N(0, 0), A("meta")),
                Box("minf", Box("stbl", Box("stsd", N(0, 1, 16), A("rtmd"), N(0, 1)), Box("stco", N(0, 1, chunk)))))));
        byte[] moov = Moov((uint)Moov(0).Length);
        var sample = new byte[18];
        sample[12] = 1; sample[14] = 10; sample[17] = 2;
        string path = Path.Combine(Player.TempDir(), "xavc.mp4");
        File.WriteAllBytes(path, moov.Concat(sample).ToArray());
        var tc = MovTimecode.Read(path);
        Assert.Equal((17984L, 30, true), (tc.StartFrame, tc.Fps, tc.DropFrame));
        sample[17] = 30;
        File.WriteAllBytes(path, moov.Concat(sample).ToArray());
        Assert.Null(MovTimecode.Read(path));
    }

    [Fact]
    public void LastVideoSampleWithoutDurationBorrowsThePreviousOneEverywhere()
    {
        byte[] Moov(uint last, uint media, uint movie) => Box("moov", Box("mvhd", N(0, 0, 0, 600, movie)),
            Box("trak", Box("tkhd", N(0, 0, 0, 1, 0, movie)), Box("edts", Box("elst", N(0, 1, movie, 0, 0x10000))),
                Box("mdia", Box("mdhd", N(0, 0, 0, 25000, media)), Box("hdlr", N(0, 0), A("vide")),
                    Box("minf", Box("stbl", Box("stts", N(0, 2, 99, 1000, 1, last)))))));
        string path = Path.Combine(Player.TempDir(), "cero.mp4");
        File.WriteAllBytes(path, Moov(0, 99000, 2400));
        Mp4Fix.FixLastFrameDuration(path);
        Assert.Equal(Moov(1000, 100000, 2424), File.ReadAllBytes(path));
    }

    static byte[] A(string s) => Encoding.ASCII.GetBytes(s);
    static byte[] N(params uint[] v) => v.SelectMany(x => new[] { (byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x }).ToArray();
    static byte[] Box(string type, params byte[][] body)
    {
        var b = body.SelectMany(x => x).ToArray();
        return N((uint)b.Length + 8).Concat(A(type)).Concat(b).ToArray();
    }

    [Fact]
    public void MarkersAreStoredCleanedAndExportedAsEdlAndXml()
    {
        string media = Path.Combine(Player.TempDir(), "plano.mov");
        MarkerStore.Save(media, new List<Marker> { new Marker { Frame = 50, Name = "b\tc" }, new Marker { Frame = 3, Name = "a|z" } });
        var back = MarkerStore.Load(media);
        Assert.Equal(new[] { "a|z", "b c" }, back.ConvertAll(m => m.Name));
        var clip = new MarkerClip { Path = media, Fps = 25, Frames = 100, Width = 320, Height = 240 };
        string edl = media + ".edl", xml = media + ".xml";
        MarkerExport.WriteEdl(edl, clip, back);
        Assert.Contains("001  001      V     C        01:00:00:03 01:00:00:04", File.ReadAllText(edl));
        Assert.Contains("|M:a/z |D:1", File.ReadAllText(edl));
        MarkerExport.WriteXml(xml, clip, back);
        Assert.Contains("<timebase>25</timebase><ntsc>FALSE</ntsc>", File.ReadAllText(xml));
        MarkerStore.Save(media, new List<Marker>());
        Assert.Empty(MarkerStore.Load(media));
    }

    [Fact]
    public void ExportRangeKeepsItsEdgeFramesAndNumbersTheSequence()
    {
        var job = new ExportJob { FirstFrame = 10, LastFrame = 19, Fps = 10, Duration = 9, Output = "o", BaseName = "c", Format = ImageFormat.All[0] };
        Assert.Equal((0.975, 1.975), (job.SeekStart, job.SeekEnd));
        Assert.Equal(Path.Combine("o", "c_%04d.png"), job.Pattern);
        job.LastFrame = 5;
        Assert.Equal((0.0, 9.0), (job.SeekStart, job.SeekEnd));
    }

    [Fact]
    public void TimeShowsHoursOnlyFromOneHour()
    {
        Assert.Equal("1:02:05", MainForm.FormatTime(3725.9));
        Assert.Equal("01:05", MainForm.FormatTime(65));
        Assert.Equal("00:00", MainForm.FormatTime(double.NaN));
    }

    [Fact]
    public void SettingsComeBackAfterSaveAndLoad()
    {
        Settings.Set("lastDir", "/tmp/x");
        Settings.Save();
        typeof(Settings).GetField("_values", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
        Assert.Equal("/tmp/x", Settings.Get("lastDir", null));
    }
}
