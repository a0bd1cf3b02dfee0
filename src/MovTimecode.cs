/*
 * Finds a file's start timecode by loading only the container's moov box into memory and walking
 * its box tree with Children and First over byte offsets. Read scans tracks whose handler is tmcd.
 * For each, it follows the first chunk offset to read the start sample's 32-bit frame count and
 * returns the first one found. Failing that, it returns SonyRtmd's result, which rebuilds a frame
 * count from timecode bytes in an rtmd track's first sample using the video track's rounded rate.
 * ToFrames and Format convert between timecode fields and frame counts, handling drop-frame only
 * at 30 and 60. Any exception while reading ends in Read's catch and a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenviVio
{
    /// <summary>
    /// Reads the start timecode out of a QuickTime/MP4 container by walking its boxes directly — no
    /// external process, no codec stack. It returns null for files that carry no timecode.
    /// </summary>
    internal static class MovTimecode
    {
        public sealed class Result
        {
            public long StartFrame;   // first frame, counted at <see cref="Fps"/>
            public int Fps;           // nominal timecode rate (24/25/30)
            public bool DropFrame;
        }

        /// <summary>Read the start timecode of a .mp4/.mov container, or null when it carries none.</summary>
        public static Result Read(string path)
        {
            try
            {
                // ReadWrite sharing lets the file be read while another process still has it open
                // for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // All box offsets below index into this array; only the chunk reads seek in
                    // the file itself.
                    byte[] moov = FindTopLevel(fs, "moov");
                    if (moov == null) return null;

                    // Sony XAVC carries its timecode in an rtmd metadata track; used when no tmcd track has one
                    var sony = SonyRtmd(fs, moov);

                    // Tracks are tried in file order, and the first tmcd track with a readable
                    // sample wins.
                    foreach (var trak in Children(moov, 0, moov.Length, "trak"))
                    {
                        var mdia = First(moov, trak.Item1, trak.Item2, "mdia");
                        if (mdia == null) continue;
                        var hdlr = First(moov, mdia.Item1, mdia.Item2, "hdlr");
                        // The handler type sits 8 bytes into the hdlr body, after version, flags
                        // and a predefined field.
                        if (hdlr == null || Fourcc(moov, hdlr.Item1 + 8) != "tmcd") continue;

                        var minf = First(moov, mdia.Item1, mdia.Item2, "minf");
                        var stbl = minf == null ? null : First(moov, minf.Item1, minf.Item2, "stbl");
                        if (stbl == null) continue;
                        var stsd = First(moov, stbl.Item1, stbl.Item2, "stsd");
                        if (stsd == null) continue;

                        // SampleEntry: size(4) type(4) res(6) dataRefIndex(2) → flags at +20, fps at +32
                        int e = stsd.Item1 + 8;
                        // The stsd body holds version, flags and an entry count before its first
                        // entry at e; that entry's own type must also be tmcd.
                        if (Fourcc(moov, e + 4) != "tmcd") continue;
                        // Bit 0 of these flags marks drop-frame.
                        uint tcFlags = BE32(moov, e + 20);
                        // A single byte gives the rate; zero falls back to 25 below.
                        int fpsByte = moov[e + 32];

                        // The sample holding the start frame is located through stco or co64
                        long chunk;
                        var stco = First(moov, stbl.Item1, stbl.Item2, "stco");
                        var co64 = First(moov, stbl.Item1, stbl.Item2, "co64");
                        // Only the first entry, 8 bytes into stco or co64, is read: the file
                        // offset of the first chunk, which begins with the start sample.
                        if (stco != null) chunk = BE32(moov, stco.Item1 + 8);
                        else if (co64 != null) chunk = (long)BE64(moov, co64.Item1 + 8);
                        else continue;

                        byte[] num = new byte[4];
                        fs.Position = chunk;
                        // A short read skips this track rather than returning a half-read number.
                        if (fs.Read(num, 0, 4) != 4) continue;

                        return new Result
                        {
                            StartFrame = BE32(num, 0),
                            Fps = fpsByte > 0 ? fpsByte : 25,
                            DropFrame = (tcFlags & 1) != 0
                        };
                    }
                    // No tmcd track gave a result, so the rtmd result stands, and it may itself be
                    // null.
                    return sony;
                }
            }
            catch { }
            // Reached only when an exception was swallowed.
            return null;
        }

        /// <summary>
        /// Sony XAVC keeps its timecode in a "rtmd" metadata track rather than a genuine QuickTime one.
        /// The first 18 bytes of its sample hold hours, minutes and seconds at 13–15, frames at 17 and
        /// the drop-frame flag at 12. Returns null unless the values are plausible.
        /// </summary>
        private static Result SonyRtmd(FileStream fs, byte[] moov)
        {
            // fps stays 0 and chunk stays -1 until the first video track and the first rtmd track
            // are found; later ones are ignored.
            int fps = 0;
            long chunk = -1;

            foreach (var trak in Children(moov, 0, moov.Length, "trak"))
            {
                var mdia = First(moov, trak.Item1, trak.Item2, "mdia");
                if (mdia == null) continue;
                var hdlr = First(moov, mdia.Item1, mdia.Item2, "hdlr");
                var minf = First(moov, mdia.Item1, mdia.Item2, "minf");
                var stbl = minf == null ? null : First(moov, minf.Item1, minf.Item2, "stbl");
                if (hdlr == null || stbl == null) continue;

                // Only the first video track sets fps; once it is set, later video tracks fall
                // through to the rtmd check and are skipped there.
                if (Fourcc(moov, hdlr.Item1 + 8) == "vide" && fps == 0)
                {
                    // Frame rate from the video track's own timing, not a guess
                    var mdhd = First(moov, mdia.Item1, mdia.Item2, "mdhd");
                    var stts = First(moov, stbl.Item1, stbl.Item2, "stts");
                    if (mdhd != null && stts != null)
                    {
                        // Version 1 of mdhd uses 64-bit times, which moves the timescale from +12
                        // to +20.
                        uint timescale = moov[mdhd.Item1] == 1 ? BE32(moov, mdhd.Item1 + 20) : BE32(moov, mdhd.Item1 + 12);
                        // This is the first stts entry's sample delta, 12 bytes in, after version,
                        // flags, entry count and sample count.
                        uint delta = BE32(moov, stts.Item1 + 12);
                        // Example: timescale 30000 and delta 1001 give 29.97, which rounds to 30.
                        if (timescale > 0 && delta > 0)
                            fps = (int)Math.Round((double)timescale / delta); // 29.97 → 30
                    }
                }
                else if (chunk < 0)
                {
                    var stsd = First(moov, stbl.Item1, stbl.Item2, "stsd");
                    // The sample entry type sits at +12: 8 bytes of stsd header, then the entry's
                    // size field.
                    if (stsd == null || Fourcc(moov, stsd.Item1 + 12) != "rtmd") continue;
                    var stco = First(moov, stbl.Item1, stbl.Item2, "stco");
                    var co64 = First(moov, stbl.Item1, stbl.Item2, "co64");
                    if (stco != null) chunk = BE32(moov, stco.Item1 + 8);
                    else if (co64 != null) chunk = (long)BE64(moov, co64.Item1 + 8);
                }
            }

            // Both a video rate and an rtmd chunk are required.
            if (chunk < 0 || fps <= 0) return null;

            byte[] data = new byte[18];
            fs.Position = chunk;
            if (fs.Read(data, 0, 18) != 18) return null;

            int hh = data[13], mm = data[14], ss = data[15], ff = data[17];
            // Frames must stay below the rate, and any field out of range returns null.
            if (hh > 23 || mm > 59 || ss > 59 || ff >= fps) return null;

            // Drop-frame at 29.97/59.94 only — 24 and 25 have nothing to drop
            bool drop = data[12] == 1 && (fps == 30 || fps == 60);
            // Example: 01:00:00 frame 0 at 30 with drop set gives 107892 through ToFrames.
            return new Result { StartFrame = ToFrames(hh, mm, ss, ff, fps, drop), Fps = fps, DropFrame = drop };
        }

        /// <summary>Timecode fields → absolute frame count.</summary>
        public static long ToFrames(long hh, long mm, long ss, long ff, int fps, bool drop)
        {
            // The nominal count comes first; 01:00:00:00 at 25 is 90000.
            long frames = ((hh * 60 + mm) * 60 + ss) * fps + ff;
            if (drop)
            {
                // Frames dropped at every minute that is not a multiple of ten
                long totalMin = hh * 60 + mm;
                // Two frames per minute are dropped at 30 and four at 60, except every tenth
                // minute. At 01:00:00;00 and 30, the 60 minutes drop 2 × 54 = 108, so 108000
                // becomes 107892.
                frames -= (fps / 15) * (totalMin - totalMin / 10);
            }
            return frames;
        }

        /// <summary>Absolute frame count → HH:MM:SS:FF (drop-frame uses a semicolon before FF).</summary>
        public static string Format(long frame, int fps)
        {
            return Format(frame, fps, false);
        }

        public static string Format(long frame, int fps, bool drop)
        {
            // Non-positive rates fall back to 25, and negative frames clamp to 0.
            if (fps <= 0) fps = 25;
            if (frame < 0) frame = 0;

            long ff, secs;
            if (drop && (fps == 30 || fps == 60))
            {
                // Inverse of ToFrames: put the timecode counter back where drop-frame dropped it
                int dropPerMin = fps / 15;
                // At 30 this gives 17982 frames per ten minutes and 1798 per dropping minute.
                long framesPer10m = fps * 600L - dropPerMin * 9;
                long framesPerMin = fps * 60L - dropPerMin;

                long d = frame / framesPer10m, m = frame % framesPer10m;
                // Adds back the skipped labels. Frame 1800 at 30 has d 0 and m 1800, so 2 × ((1800
                // − 2) / 1798) = 2 is added, giving 1802, which reads 00:01:00;02.
                frame += dropPerMin * 9 * d + (m > dropPerMin ? dropPerMin * ((m - dropPerMin) / framesPerMin) : 0);

                ff = frame % fps;
                secs = frame / fps;
                return string.Format("{0:00}:{1:00}:{2:00};{3:00}", secs / 3600, secs / 60 % 60, secs % 60, ff);
            }

            ff = frame % fps;
            secs = frame / fps;
            // Non-drop is plain division: 90050 at 25 is 3602 seconds and frame 0, which reads
            // 01:00:02:00. Hours are not wrapped at 24.
            return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", secs / 3600, secs / 60 % 60, secs % 60, ff);
        }

        // ---- MP4 box walking ----

        /// <summary>Read one top-level box of the given type fully into memory.</summary>
        private static byte[] FindTopLevel(FileStream fs, string type)
        {
            long pos = 0, end = fs.Length;
            // Sixteen bytes cover a box header together with its 64-bit extended size.
            byte[] head = new byte[16];

            while (pos + 8 <= end)
            {
                fs.Position = pos;
                if (fs.Read(head, 0, 16) < 8) return null;
                long size = BE32(head, 0);
                string fourcc = Fourcc(head, 4);
                int headerLen = 8;
                // Size 1 means the real size follows as 64 bits; size 0 means the box runs to the
                // end of the file.
                if (size == 1) { size = (long)BE64(head, 8); headerLen = 16; }
                else if (size == 0) size = end - pos;
                // A size smaller than its own header would never advance pos, so the walk stops.
                if (size < headerLen) return null;

                if (fourcc == type)
                {
                    if (size > 64 * 1024 * 1024) return null; // metadata boxes only — don't slurp the mdat
                    byte[] body = new byte[size - headerLen];
                    fs.Position = pos + headerLen;
                    int got = 0;
                    // Reads loop because FileStream may return fewer bytes than asked; if the
                    // stream ends early, the rest of body stays zero.
                    while (got < body.Length)
                    {
                        int n = fs.Read(body, got, body.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    return body;
                }
                // Top-level boxes are skipped by their size, so large media data is never read.
                pos += size;
            }
            return null;
        }

        /// <summary>
        /// Yields the body start and box end of each direct child of the given type between start
        /// and end, stopping at the first box whose size is invalid or runs past end.
        /// </summary>
        private static IEnumerable<Tuple<int, int>> Children(byte[] b, int start, int end, string type)
        {
            int p = start;
            while (p + 8 <= end)
            {
                long size = BE32(b, p);
                int hdr = 8;
                // Same size conventions as FindTopLevel, except that 0 means up to the end of the
                // parent.
                if (size == 1) { size = (long)BE64(b, p + 8); hdr = 16; }
                else if (size == 0) size = end - p;
                if (size < hdr || p + size > end) yield break;
                if (Fourcc(b, p + 4) == type) yield return Tuple.Create(p + hdr, (int)(p + size));
                p += (int)size;
            }
        }

        /// <summary>
        /// Children is lazy, so the scan stops at the first match; null means none.
        /// </summary>
        private static Tuple<int, int> First(byte[] b, int start, int end, string type)
        {
            foreach (var c in Children(b, start, end, type)) return c;
            return null;
        }

        private static string Fourcc(byte[] b, int o)
        {
            // An out-of-range read gives an empty code that no comparison matches, so a truncated
            // box is skipped rather than thrown on.
            if (o + 4 > b.Length) return "";
            return new string(new[] { (char)b[o], (char)b[o + 1], (char)b[o + 2], (char)b[o + 3] });
        }

        /// <summary>
        /// Big-endian reads with no bounds check; an offset past the array throws, which Read's
        /// catch turns into null.
        /// </summary>
        private static uint BE32(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
        private static ulong BE64(byte[] b, int o) { return ((ulong)BE32(b, o) << 32) | BE32(b, o + 4); }
    }
}
