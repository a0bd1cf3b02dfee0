/*
 * Rewrites an MP4's moov atom in place when a video track's last stts entry has a zero delta.
 * FixLastFrameDuration finds moov among the top-level atoms and reads it whole, header included.
 * Patch edits only fixed-width fields, so the buffer keeps its length and can be written back at
 * the same offset without moving other data or chunk offsets. The file is written only if Patch
 * reports that at least one video track changed. I/O errors are not caught and reach the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace FenviVio {
    // Muchos MP4 traen el último sample de vídeo con duración 0 en stts: al terminar la
    // reproducción se queda congelado y parar no hace nada.
    // En cada trak de vídeo se da a esas muestras la duración del sample anterior, se alarga la
    // primera edición no vacía de la edit list en esa misma cantidad y se amplía la duración
    // del mdhd, de la pista y la del moov. El fichero vuelve a tener techo.
    internal static class Mp4Fix {
        public static void FixLastFrameDuration(string path) {
            // FileShare.None keeps other processes from opening the file while it is rewritten.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                long moovStart = -1, moovSize = 0, pos = 0, len = fs.Length;
                byte[] hdr = new byte[16];
                while (pos + 8 <= len) {
                    fs.Position = pos;
                    if (fs.Read(hdr, 0, 16) < 8) return;
                    long size = U32(hdr, 0);
                    // Only the atom's start and total size are needed here, so the header length
                    // is not tracked.
                    if (size == 1) size = (long)U64(hdr, 8);
                    else if (size == 0) size = len - pos;
                    if (size < 8) return;
                    if (Type(hdr, 4) == "moov") { moovStart = pos; moovSize = size; break; }
                    pos += size;
                }
                // Nothing is written when there is no moov or it is larger than 64 MiB.
                if (moovStart < 0 || moovSize > 64L << 20) return;
                // The buffer includes the moov header, which is why Patch begins its child walks
                // at offset 8.
                var moov = new byte[moovSize];
                fs.Position = moovStart;
                if (fs.Read(moov, 0, moov.Length) != moov.Length) return;
                if (!Patch(moov)) return;
                fs.Position = moovStart;
                // Same length at the same position, so everything after moov stays where it was.
                fs.Write(moov, 0, moov.Length);
            }
        }

        /// <summary>
        /// Borrows the previous delta for the zero-delta samples, then lengthens mdhd, tkhd, the
        /// first non-empty edit and finally mvhd by that amount. Returns whether any video track
        /// was changed.
        /// </summary>
        private static bool Patch(byte[] b) {
            var mvhd = Find(b, 8, b.Length, "mvhd");
            if (mvhd == null) return false;
            int mv = mvhd.Item1;
            bool v1 = b[mv] == 1;
            // mvhd version 1 widens creation and modification times to 64 bits, moving timescale
            // from 12 to 20 and duration from 16 to 24.
            long timescale = U32(b, mv + (v1 ? 20 : 12));
            int movDurOff = mv + (v1 ? 24 : 16);
            long movDur = v1 ? (long)U64(b, movDurOff) : U32(b, movDurOff);
            bool ok = false;
            foreach (var trak in All(b, 8, b.Length, "trak")) {
                var mdia = Find(b, trak.Item1, trak.Item2, "mdia");
                var hdlr = mdia == null ? null : Find(b, mdia.Item1, mdia.Item2, "hdlr");
                if (hdlr == null || Type(b, hdlr.Item1 + 8) != "vide") continue;
                var mdhd = Find(b, mdia.Item1, mdia.Item2, "mdhd");
                var minf = Find(b, mdia.Item1, mdia.Item2, "minf");
                var stbl = minf == null ? null : Find(b, minf.Item1, minf.Item2, "stbl");
                var stts = stbl == null ? null : Find(b, stbl.Item1, stbl.Item2, "stts");
                if (mdhd == null || stts == null) continue;
                int n = (int)U32(b, stts.Item1 + 4);
                // At least two entries are needed to borrow a delta, and every entry of (count,
                // delta) must fit inside the stts body.
                if (n < 2 || stts.Item1 + 8 + (long)n * 8 > stts.Item2) continue;
                int last = stts.Item1 + 8 + (n - 1) * 8;
                if (U32(b, last + 4) != 0) continue;              // el último sample lleva duración bien
                // The delta field of the second-to-last entry, which sits just before the last
                // entry.
                uint prev = U32(b, last - 4);
                if (prev == 0) continue;
                // Every sample of the last entry gets the borrowed delta.
                uint sampleCount = U32(b, last);
                W32(b, last + 4, prev);
                // For example, a last entry of one sample with a borrowed delta of 1001 adds 1001
                // media units.
                long extra = (long)prev * sampleCount;
                int md = mdhd.Item1;
                bool mdV1 = b[md] == 1;
                long mediaTs = U32(b, md + (mdV1 ? 20 : 12));
                int mediaOff = md + (mdV1 ? 24 : 16);
                if (mdV1) W64(b, mediaOff, (ulong)((long)U64(b, mediaOff) + extra));
                else W32(b, mediaOff, (uint)(U32(b, mediaOff) + extra));
                // tkhd and the edit list use the movie timescale; 1001 units at a media timescale
                // of 30000 become round(1001 × 600 / 30000) = 20 at 600.
                long trackSeg = mediaTs > 0 ? (long)Math.Round(extra * (double)timescale / mediaTs) : 0;
                // tkhd duration
                var tkhd = Find(b, trak.Item1, trak.Item2, "tkhd");
                if (tkhd != null) {
                    int th = tkhd.Item1;
                    bool tV1 = b[th] == 1;
                    // tkhd duration follows version/flags, two times, track ID and a reserved
                    // field: +20, or +28 with 64-bit times.
                    int tOff = th + (tV1 ? 28 : 20);
                    long tDur = (tV1 ? (long)U64(b, tOff) : U32(b, tOff)) + trackSeg;
                    if (tV1) W64(b, tOff, (ulong)tDur); else W32(b, tOff, (uint)tDur);
                    // The movie duration grows to the longest patched track rather than adding up
                    // every track's extension.
                    if (tDur > movDur) movDur = tDur;
                }
                // edit list: la primera edición no vacía se alarga en la misma cantidad
                var edts = Find(b, trak.Item1, trak.Item2, "edts");
                var elst = edts == null ? null : Find(b, edts.Item1, edts.Item2, "elst");
                if (elst != null) {
                    int e = elst.Item1;
                    bool eV1 = b[e] == 1;
                    int ec = (int)U32(b, e + 4);
                    // Version 0 entries hold a 32-bit duration, a signed 32-bit media time and a
                    // rate; version 1 widens the first two to 64 bits.
                    int entry = e + 8, entrySize = eV1 ? 20 : 12;
                    for (int i = 0; i < ec && entry + entrySize <= elst.Item2; i++) {
                        // The int cast keeps a version 0 media time of -1 negative so the
                        // empty-edit test below works.
                        long mediaTime = eV1 ? (long)U64(b, entry + 8) : (int)U32(b, entry + 4);
                        if (mediaTime >= 0) {   // omite las entradas vacías (media time -1)
                            // The segment duration is the first field of the entry.
                            if (eV1) W64(b, entry, U64(b, entry) + (ulong)trackSeg);
                            else W32(b, entry, (uint)(U32(b, entry) + trackSeg));
                            break;
                        }
                        entry += entrySize;
                    }
                }
                // The track counts as patched even without a tkhd or an edit list.
                ok = true;
            }
            if (!ok) return false;
            // mvhd is written once, after every video track has had its chance to raise movDur.
            if (v1) W64(b, movDurOff, (ulong)movDur); else W32(b, movDurOff, (uint)movDur);
            return true;
        }

        // Hijos: [tamaño][tipo][cuerpo]. Devuelve (inicio, fin) del cuerpo.
        private static IEnumerable<Tuple<int, int>> All(byte[] b, int start, int end, string type) {
            int p = start;
            while (p + 8 <= end) {
                long size = U32(b, p);
                int hs = 8;
                if (size == 1) { size = (long)U64(b, p + 8); hs = 16; }
                // A size-0 atom falls under this check and ends the walk.
                if (size < hs || p + size > end) yield break;
                if (Type(b, p + 4) == type) yield return Tuple.Create(p + hs, (int)(p + size));
                p += (int)size;
            }
        }
        private static Tuple<int, int> Find(byte[] b, int start, int end, string type) {
            foreach (var c in All(b, start, end, type)) return c;
            return null;
        }

        private static string Type(byte[] b, int o) {
            return o + 4 > b.Length ? "" : "" + (char)b[o] + (char)b[o + 1] + (char)b[o + 2] + (char)b[o + 3];
        }
        private static uint U32(byte[] b, int o) {
            return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        }
        private static ulong U64(byte[] b, int o) {
            return ((ulong)U32(b, o) << 32) | U32(b, o + 4);
        }
        private static void W32(byte[] b, int o, uint v) {
            // Big-endian write, the mirror of U32.
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }
        private static void W64(byte[] b, int o, ulong v) { W32(b, o, (uint)(v >> 32)); W32(b, o + 4, (uint)v); }
    }
}
