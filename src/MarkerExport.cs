/*
 * Turns one clip's marker list into two export formats: an xmeml sequence document and a CMX3600
 * edit decision list. Both writers derive an integer timebase from the clip's real rate through
 * Rate. Both start the timeline at one hour, so marker frames count from the clip's first frame
 * while the displayed timecode begins at 01:00:00:00. WriteXml builds the document line by line,
 * defines the media file once through FileElement and refers to it by id afterwards. WriteEdl
 * emits one single-frame event per marker. Names pass through X for XML escaping or EdlText for
 * EDL field safety, and both writers overwrite the output as UTF-8 without a byte order mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace FenviVio
{
    /// <summary>
    /// One media file the timeline is built from: its path and the facts an
    /// editing exchange format needs. The timeline is always this one clip,
    /// placed at frame 0 — markers are exported against that timeline.
    /// </summary>
    internal sealed class MarkerClip
    {
        /// <summary>
        /// Resolved against the current directory by PathUrl; its file name also becomes the clip
        /// name and, without extension, the sequence and EDL titles.
        /// </summary>
        public string Path;
        public double Fps;          // real frames per second (may be fractional, e.g. 29.97)
        /// <summary>
        /// WriteXml raises a zero or negative count to 1 for every duration it writes.
        /// </summary>
        public long Frames;         // total frames in the file
        public int Width, Height;   // 0 when there is no video stream
        /// <summary>
        /// HasVideo and HasAudio choose which media sections WriteXml emits and which clip item
        /// carries the full file definition.
        /// </summary>
        public bool HasVideo = true;
        public bool HasAudio;
        /// <summary>
        /// The channel count and sample rate reach the XML only when HasAudio is set.
        /// </summary>
        public int AudioChannels = 2;
        public int SampleRate = 48000;
        /// <summary>Start timecode read out of the container (MP4/MOV).</summary>
        public long SourceTcFrame;
        /// <summary>
        /// When zero, WriteXml formats the file timecode at the timeline timebase instead.
        /// </summary>
        public int SourceTcFps;     // timebase of <see cref="SourceTcFrame"/>; 0 = unknown
        public bool SourceTcDrop;   // the source timecode used drop-frame semantics
    }

    /// <summary>Writes marker lists as Premiere Pro XML and CMX3600 EDL.</summary>
    internal static class MarkerExport
    {
        /// <summary>
        /// Used for the zero-padded EDL event numbers.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Conventional start hour of a timeline.</summary>
        public const int TimelineStartHours = 1;

        /// <summary>
        /// Integer timebase for a possibly fractional NTSC rate: 29.97 → 30 with
        /// <c>ntsc</c> true. Every value Premiere and Resolve interpret on the
        /// timeline — timebase, EDL frame counts — uses this timebase, because
        /// the "ntsc" flag is what carries the actual rate.
        /// </summary>
        static (int tb, bool ntsc) Rate(double fps)
        {
            // Rounding gives the nominal rate: 29.97 → 30, 23.976 → 24, 25 → 25.
            int tb = (int)Math.Round(fps);
            // A zero or negative rate falls back to 25.
            if (tb <= 0) tb = 25;
            // NTSC only when the rate is off its whole number by more than 0.001 yet within 0.01
            // of tb×1000/1001. For example, 29.97 differs from 30 by 0.03 but from 29.97003 by
            // about 0.00003, so it is flagged. Exact rates like 25 or 30 are not.
            bool ntsc = Math.Abs(fps - tb) > 1e-3 && Math.Abs(fps - tb * 1000.0 / 1001.0) < 1e-2;
            return (tb, ntsc);
        }

        static string X(string s)
        {
            // Escapes the XML-special characters for element text; null becomes an empty string.
            return SecurityElement.Escape(s ?? "");
        }

        /// <summary>A local file path as the file:// URL Premiere expects in pathurl.</summary>
        public static string PathUrl(string path)
        {
            string full = new Uri(Path.GetFullPath(path)).AbsoluteUri;
            // UNC shares keep "file://server/share"; local drives gain "localhost".
            return full.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ? "file://localhost/" + full.Substring(8) : full;
        }

        /// <summary>
        /// The whole timeline is one media file — the player plays a single clip —
        /// placed at frame 0, so each marker sits at its own frame of that clip.
        /// </summary>
        public static void WriteXml(string output, MarkerClip c, IList<Marker> markers)
        {
            // Computed once and reused in every rate element, so the sequence, clip items and file
            // all share one timebase.
            var (tb, ntsc) = Rate(c.Fps);
            string rate = "<rate><timebase>" + tb + "</timebase><ntsc>" + (ntsc ? "TRUE" : "FALSE") + "</ntsc></rate>";

            string file = Path.GetFileName(c.Path);
            string seqName = Path.GetFileNameWithoutExtension(c.Path) + " (marcadores)";
            // An empty clipitem is rejected by Premiere; a sub-frame file still
            // occupies one frame on the rational timeline.
            long dur = Math.Max(1, c.Frames);

            // Start of the sequence timecode: one hour in frames at the timebase.
            long startFrames = (long)TimelineStartHours * 3600 * tb;
            // The file's own timecode runs at the source's rate when it is known.
            int srcTcFps = c.SourceTcFps > 0 ? c.SourceTcFps : tb;

            // The document is assembled in memory and written in a single call at the end, so an
            // exception while building it writes nothing.
            var sb = new StringBuilder();
            // Every line ends in CRLF.
            void L(string t) { sb.Append(t).Append("\r\n"); }

            L("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            L("<!DOCTYPE xmeml>");
            L("<xmeml version=\"4\">");
            L("  <sequence id=\"sequence-1\">");
            L("    <name>" + X(seqName) + "</name>");
            L("    <duration>" + dur + "</duration>");
            L("    " + rate);
            // At tb 30, startFrames is 108000 and reads 01:00:00:00; the sequence timecode is
            // always marked NDF.
            L("    <timecode>" + rate + "<string>" + MovTimecode.Format(startFrames, tb) + "</string>" +
              "<frame>" + startFrames + "</frame><displayformat>NDF</displayformat></timecode>");
            L("    <media>");

            // ---- Video ----
            if (c.HasVideo)
            {
                L("      <video>");
                L("        <format><samplecharacteristics>" + rate +
                  "<width>" + c.Width + "</width><height>" + c.Height +
                  "</height><pixelaspectratio>square</pixelaspectratio>" +
                  "<fielddominance>none</fielddominance></samplecharacteristics></format>");
                L("        <track>");
                // The id clipitem-1 is what the link elements in both tracks point to for the
                // video side.
                L("          <clipitem id=\"clipitem-1\">");
                L("            <name>" + X(file) + "</name>");
                L("            <enabled>TRUE</enabled>");
                L("            <duration>" + dur + "</duration>");
                L("            " + rate);
                // The clip spans the timeline from 0 to dur and uses the full source range, so a
                // marker's frame is both its timeline and its source position.
                L($"            <start>0</start><end>{dur}</end><in>0</in><out>{dur}</out>");
                // The first place the file is referenced carries its full definition.
                FileElement(sb, c, rate, file, dur, srcTcFps, "            ");
                L("            <sourcetrack><mediatype>video</mediatype><trackindex>1</trackindex></sourcetrack>");
                // Links are written only when both media exist; each clip item lists itself and
                // its partner.
                if (c.HasAudio)
                {
                    L("            <link><linkclipref>clipitem-1</linkclipref><mediatype>video</mediatype><trackindex>1</trackindex><clipindex>1</clipindex></link>");
                    L("            <link><linkclipref>clipitem-2</linkclipref><mediatype>audio</mediatype><trackindex>1</trackindex><clipindex>1</clipindex></link>");
                }
                L("          </clipitem>");
                L("        </track>");
                L("      </video>");
            }

            // ---- Audio — one track ----
            if (c.HasAudio)
            {
                // Always one audio track regardless of AudioChannels; the channel count appears
                // only inside the file definition.
                int trackCount = 1;
                L("      <audio>");
                L("        <format><samplecharacteristics><depth>16</depth><samplerate>" + c.SampleRate + "</samplerate></samplecharacteristics></format>");
                for (int t = 1; t <= trackCount; t++)
                {
                    L("        <track>");
                    // With t starting at 1, the audio clip item is clipitem-2, matching the link
                    // written in the video clip item.
                    L("          <clipitem id=\"clipitem-" + (t + 1) + "\">");
                    L("            <name>" + X(file) + "</name>");
                    L("            <enabled>TRUE</enabled>");
                    L("            <duration>" + dur + "</duration>");
                    L("            " + rate);
                    L($"            <start>0</start><end>{dur}</end><in>0</in><out>{dur}</out>");
                    // Without video, the first audio clip item is the first reference to the file,
                    // so it carries the full definition; otherwise a bare id reference is enough.
                    if (!c.HasVideo && t == 1)
                        FileElement(sb, c, rate, file, dur, srcTcFps, "            ");
                    else
                        L("            <file id=\"file-1\"/>");
                    L("            <sourcetrack><mediatype>audio</mediatype><trackindex>" + t + "</trackindex></sourcetrack>");
                    // Cross-links so editors treat the file as one unit instead
                    // of loose stems they have to re-group.
                    if (c.HasVideo)
                    {
                        L("            <link><linkclipref>clipitem-1</linkclipref><mediatype>video</mediatype><trackindex>1</trackindex><clipindex>1</clipindex></link>");
                        L("            <link><linkclipref>clipitem-" + (t + 1) + "</linkclipref><mediatype>audio</mediatype><trackindex>" + t + "</trackindex><clipindex>1</clipindex></link>");
                    }
                    L("          </clipitem>");
                    L("        </track>");
                }
                L("      </audio>");
            }

            L("    </media>");

            // Markers follow the media in the caller's order, each at its clip frame with an out
            // of -1; names are escaped but not otherwise altered.
            foreach (var m in markers)
                L("    <marker><name>" + X(m.Name) + "</name><comment></comment><in>" + m.Frame + "</in><out>-1</out></marker>");

            L("  </sequence>");
            L("</xmeml>");

            // Overwrites any existing file, without a byte order mark, matching the UTF-8
            // declaration on the first line.
            File.WriteAllText(output, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The full <c>&lt;file&gt;</c> definition. Everywhere else the media
        /// is referenced by id="file-1" alone.
        /// </summary>
        static void FileElement(StringBuilder sb, MarkerClip c, string rate, string name, long dur, int srcTcFps, string ind)
        {
            // ind prefixes every line so the block nests at the caller's depth.
            sb.Append(ind).Append("<file id=\"file-1\">\r\n");
            sb.Append(ind).Append("  <name>" + X(name) + "</name>\r\n");
            // The URL is escaped as well, since a path can contain an ampersand.
            sb.Append(ind).Append("  <pathurl>" + X(PathUrl(c.Path)) + "</pathurl>\r\n");
            sb.Append(ind).Append("  " + rate + "\r\n");
            // The caller has already raised the duration to at least one frame.
            sb.Append(ind).Append("  <duration>" + dur + "</duration>\r\n");
            // The timecode string uses the source's own rate and drop flag, while the rate element
            // beside it keeps the timeline timebase. For example, SourceTcFrame 107892 at 30 with
            // drop set reads 01:00:00;00 and DF.
            sb.Append(ind).Append("  <timecode>" + rate + "<string>" + MovTimecode.Format(c.SourceTcFrame, srcTcFps, c.SourceTcDrop) + "</string>" +
                      "<frame>" + c.SourceTcFrame + "</frame><displayformat>" + (c.SourceTcDrop ? "DF" : "NDF") + "</displayformat></timecode>\r\n");
            sb.Append(ind).Append("  <media>\r\n");
            // Media sections mirror HasVideo and HasAudio, so the file describes only the streams
            // the clip has.
            if (c.HasVideo)
                sb.Append(ind).Append("    <video><samplecharacteristics>" + rate +
                    "<width>" + c.Width + "</width><height>" + c.Height + "</height>" +
                    "<pixelaspectratio>square</pixelaspectratio></samplecharacteristics></video>\r\n");
            if (c.HasAudio)
                sb.Append(ind).Append("    <audio><samplecharacteristics><depth>16</depth><samplerate>" + c.SampleRate + "</samplerate></samplecharacteristics>" +
                    "<channelcount>" + c.AudioChannels + "</channelcount></audio>\r\n");
            sb.Append(ind).Append("  </media>\r\n");
            sb.Append(ind).Append("</file>\r\n");
        }

        /// <summary>CMX3600 EDL — each marker becomes a one-frame event carrying a MARKER_NAME.</summary>
        public static void WriteEdl(string output, MarkerClip c, IList<Marker> markers)
        {
            // The EDL uses only the integer timebase and always declares non-drop frame, so
            // timecodes are plain frame divisions.
            int tb = Rate(c.Fps).tb;
            // One hour of frames is added to every marker; at tb 25 the offset is 90000.
            long offset = (long)TimelineStartHours * 3600 * tb;
            var sb = new StringBuilder();
            sb.Append("TITLE: ").Append(EdlText(Path.GetFileNameWithoutExtension(c.Path))).Append("\r\n");
            sb.Append("FCM: NON-DROP FRAME\r\n\r\n");

            int ev = 1;
            foreach (var m in markers)
            {
                // Example at tb 25: a marker at frame 50 gives 90050, which formats as
                // 01:00:02:00, with its out point one frame later at 01:00:02:01.
                string tc = MovTimecode.Format(offset + m.Frame, tb);
                string tcOut = MovTimecode.Format(offset + m.Frame + 1L, tb);
                // The event number is zero-padded to three digits (ev 7 → 007) and widens past
                // 999. Reel 001, video, cut, then identical source and record ranges follow.
                sb.Append(ev.ToString("000", Inv)).Append("  001      V     C        ")
                  .Append(tc).Append(' ').Append(tcOut).Append(' ')
                  .Append(tc).Append(' ').Append(tcOut).Append("  \r\n");
                // The comment line under each event carries a colour, the marker name and a
                // one-frame duration.
                sb.Append(" |C:ResolveColorBlue |M:").Append(EdlText(m.Name)).Append(" |D:1\r\n\r\n");
                ev++;
            }

            File.WriteAllText(output, sb.ToString(), new UTF8Encoding(false));
        }

        static string EdlText(string s)
        {
            // Clean keeps the name on one line, and '|' becomes '/' because '|' separates the
            // fields of the marker comment line.
            return MarkerStore.Clean(s).Replace('|', '/');
        }

    }
}
