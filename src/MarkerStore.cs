/*
 * Persists each media file's markers to a small text file under the user's local application data,
 * named from a hash of the media's full path. Save writes the media path as a header line, then
 * one frame-tab-name line per marker, and deletes the file when the list is empty. Load skips that
 * header, parses the rest and returns the markers sorted by frame. Both methods swallow every
 * exception: a failed read gives an empty or partial list, and a failed write is silent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FenviVio
{
    /// <summary>Marker lists are remembered per media file, so reopening a file restores its list.</summary>
    internal static class MarkerStore
    {
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviVio", "marcadores");

        static string FileFor(string media)
        {
            using (var sha = SHA1.Create())
            {
                // The path is made full and lower-cased before hashing, so differently cased or
                // relative forms of one file map to the same store file.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(media).ToLowerInvariant()));
                // Only the first 10 of SHA-1's 20 bytes are kept, giving a 20-hex-character file
                // name.
                return Path.Combine(Dir, string.Concat(h.Take(10).Select(b => b.ToString("x2"))) + ".txt");
            }
        }

        public static List<Marker> Load(string media)
        {
            var list = new List<Marker>();
            try
            {
                string f = FileFor(media);
                // No store file means no markers have been saved for this media.
                if (!File.Exists(f)) return list;
                // Skip(1) drops the header line holding the media path that Save writes first.
                foreach (string ln in File.ReadAllLines(f, Encoding.UTF8).Skip(1))
                {
                    int tab = ln.IndexOf('\t');
                    // NumberStyles.None accepts digits only, with no sign or spaces, and tab > 0
                    // rejects an empty frame field; lines failing either check are skipped. The
                    // name is everything after the first tab.
                    if (tab > 0 && long.TryParse(ln.Substring(0, tab), NumberStyles.None, CultureInfo.InvariantCulture, out long frame))
                        list.Add(new Marker { Frame = frame, Name = ln.Substring(tab + 1) });
                }
            }
            catch { }
            // Sorted regardless of file order; markers sharing a frame keep their file order
            // because OrderBy is stable.
            return list.OrderBy(m => m.Frame).ToList();
        }

        public static void Save(string media, List<Marker> markers)
        {
            try
            {
                string f = FileFor(media);
                // An empty list removes the store file instead of leaving a header-only one.
                if (markers.Count == 0)
                {
                    if (File.Exists(f)) File.Delete(f);
                    return;
                }
                Directory.CreateDirectory(Dir);
                var lines = new List<string> { media };
                // Names go through Clean so a tab or line break in a name cannot split or shift a
                // line that Load parses.
                lines.AddRange(markers.Select(m => m.Frame.ToString(CultureInfo.InvariantCulture) + "\t" + Clean(m.Name)));
                File.WriteAllLines(f, lines, Encoding.UTF8);
            }
            catch { }
        }

        public static string Clean(string s)
        {
            // Tab, CR and LF become spaces and the ends are trimmed; null becomes empty, so a
            // whitespace-only name ends up empty.
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
