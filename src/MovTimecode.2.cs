/*
 * Reads the start timecode of a QuickTime movie without reading the media data. FindTopLevel seeks
 * from atom to atom and loads only the moov body into memory. Read then walks that buffer with
 * Children and First, using offsets relative to the body, to the first trak whose handler and
 * first sample description are tmcd. It then reads the four-byte frame counter from the file at
 * that track's first chunk offset. Any missing atom, short read or exception yields null. Format
 * turns such a frame count into HH:MM:SS:FF text, with drop-frame labels at 30 and 60 fps.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace FenviVio {
    // Lee el timecode al que se grabó un .mov: el track tmcd (SMPTE).
    // Recorre los átomos del fichero hasta dar con el trak de tmcd y su stsd/stco/co64.
    internal static class MovTimecode {
        public sealed class Result {
            public long StartFrame;   // frame del primer frame del clip
            public int Fps;
            /// <summary>
            /// Taken from bit 0 of the tmcd sample entry's flags.
            /// </summary>
            public bool DropFrame;
        }

        public static Result Read(string path) {
            try {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    var moov = FindTopLevel(fs, "moov");
                    if (moov == null) return null;
                    // The first trak that passes every check wins; the rest are not examined.
                    foreach (var tr in Children(moov, 0, moov.Length, "trak")) {
                        var mdia = First(moov, tr.Item1, tr.Item2, "mdia");
                        if (mdia == null) continue;
                        var hdlr = First(moov, mdia.Item1, mdia.Item2, "hdlr");
                        // The handler type follows the hdlr version/flags and a four-byte
                        // pre-defined field, hence the offset of 8.
                        if (hdlr == null || Fourcc(moov, hdlr.Item1 + 8) != "tmcd") continue;
                        var minf = First(moov, mdia.Item1, mdia.Item2, "minf");
                        var stbl = minf == null ? null : First(moov, minf.Item1, minf.Item2, "stbl");
                        if (stbl == null) continue;
                        var stsd = First(moov, stbl.Item1, stbl.Item2, "stsd");
                        if (stsd == null) continue;
                        // stsd → primera entrada: [tamaño][tipo][6 reserv.][u16 ref][... tmcd]
                        int e = stsd.Item1 + 8;
                        if (Fourcc(moov, e + 4) != "tmcd") continue;
                        // After the 16-byte entry header and four reserved bytes come flags at
                        // +20, then timescale, frame duration and the frame count byte at +32.
                        uint tcFlags = BE32(moov, e + 20);
                        int fps = moov[e + 32];
                        var stco = First(moov, stbl.Item1, stbl.Item2, "stco");
                        var co64 = First(moov, stbl.Item1, stbl.Item2, "co64");
                        long off;
                        // Only the first chunk offset is used, and stco is preferred over co64
                        // when both are present.
                        if (stco != null) off = BE32(moov, stco.Item1 + 8);
                        else if (co64 != null) off = (long)BE64(moov, co64.Item1 + 8);
                        else continue;
                        var tc = new byte[4];
                        fs.Position = off;
                        // A short read skips this track and lets the loop try the next one.
                        if (fs.Read(tc, 0, 4) != 4) continue;
                        return new Result {
                            StartFrame = (long)BE32(tc, 0),
                            Fps = fps > 0 ? fps : 25,
                            DropFrame = (tcFlags & 1) != 0
                        };
                    }
                }
            } catch {
            }
            // Reached when no trak qualifies, moov is missing, or the empty catch swallowed an
            // exception.
            return null;
        }

        // Lee átomos de nivel superior sin cargar mdat (puede pesar GB).
        private static byte[] FindTopLevel(FileStream fs, string type) {
            // Reads a 16-byte header per atom so a 64-bit size is available without a second read.
            long pos = 0, len = fs.Length;
            byte[] hdr = new byte[16];
            while (pos + 8 <= len) {
                fs.Position = pos;
                if (fs.Read(hdr, 0, 16) < 8) return null;
                long size = BE32(hdr, 0);
                string t = Fourcc(hdr, 4);
                int hs = 8;
                // Size 1 means a 64-bit size follows the type; size 0 means the atom runs to the
                // end of the file.
                if (size == 1) { size = (long)BE64(hdr, 8); hs = 16; }
                else if (size == 0) size = len - pos;
                // A size smaller than its own header would stall or reverse the walk, so the scan
                // stops.
                if (size < hs) return null;
                if (t == type) {
                    if (size > 64L << 20) return null;   // moov absurdo
                    var body = new byte[size - hs];
                    // Only the body is returned, so later offsets count from the first child atom.
                    fs.Position = pos + hs;
                    int got = 0;
                    while (got < body.Length) {
                        int r = fs.Read(body, got, body.Length - got);
                        // If the stream ends early, the rest of the array stays zero.
                        if (r <= 0) break;
                        got += r;
                    }
                    return body;
                }
                pos += size;
            }
            return null;
        }

        // Hijos de un contenedor: [tamaño][tipo][cuerpo]. Devuelve (inicio, fin) del cuerpo.
        private static IEnumerable<Tuple<int, int>> Children(byte[] b, int start, int end, string type) {
            // Lazily yields the (body start, body end) of each direct child of the given type, in
            // file order.
            int p = start;
            while (p + 8 <= end) {
                long size = BE32(b, p);
                int hs = 8;
                if (size == 1) { size = (long)BE64(b, p + 8); hs = 16; }
                else if (size == 0) size = end - p;
                // A size that is too small or runs past the parent's end stops the walk rather
                // than reading outside it.
                if (size < hs || p + size > end) yield break;
                if (Fourcc(b, p + 4) == type) yield return Tuple.Create(p + hs, (int)(p + size));
                p += (int)size;
            }
        }
        private static Tuple<int, int> First(byte[] b, int start, int end, string type) {
            foreach (var c in Children(b, start, end, type)) return c;
            return null;
        }

        private static string Fourcc(byte[] b, int o) {
            // An offset too close to the end yields an empty string, which never matches an atom
            // type.
            return o + 4 <= b.Length ? "" + (char)b[o] + (char)b[o + 1] + (char)b[o + 2] + (char)b[o + 3] : "";
        }
        private static uint BE32(byte[] b, int o) {
            // Big-endian read; bytes 00 00 01 2C give 300.
            return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        }
        private static ulong BE64(byte[] b, int o) {
            return ((ulong)BE32(b, o) << 32) | BE32(b, o + 4);
        }

        // HH:MM:SS:FF a partir del frame absoluto del clip y su fps (HH:MM:SS;FF en drop-frame).
        public static string Format(long frame, int fps, bool drop = false) {
            // As a non-drop example, frame 90125 at 25 fps gives 3605 seconds and 0 frames, so
            // 01:00:05:00.
            if (fps <= 0) fps = 25;
            if (frame < 0) frame = 0;
            // Drop-frame only applies at 30 or 60 fps; other rates ignore the flag and use a colon
            // separator.
            drop = drop && (fps == 30 || fps == 60);
            if (drop) {
                // Drop-frame skips fps/15 labels each minute except every tenth: put them back.
                int dpm = fps / 15;
                long per10 = fps * 600L - dpm * 9, perMin = fps * 60L - dpm;
                long d = frame / per10, m = frame % per10;
                // At 30 fps, dpm is 2, each ten-minute block holds 17982 frames and each minute
                // 1798; frame 1800 becomes 1802, printing 00:01:00;02.
                frame += dpm * 9 * d + (m > dpm ? dpm * ((m - dpm) / perMin) : 0);
            }
            long f = frame % fps;
            long s = frame / fps;
            return string.Format(drop ? "{0:00}:{1:00}:{2:00};{3:00}" : "{0:00}:{1:00}:{2:00}:{3:00}", s / 3600, (s / 60) % 60, s % 60, f);
        }
    }
}
