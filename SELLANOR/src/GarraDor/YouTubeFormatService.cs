/*
 * Runs yt-dlp.exe with -F for a URL and reads its format listing line by line. Each line starting
 * with a digit goes to YouTubeFormatItem.TryParse, and lines it rejects are skipped.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace GarraDor
{
    public static class YouTubeFormatService
    {
        public static List<YouTubeFormatItem> LoadFormats(string url)
        {
            var list = new List<YouTubeFormatItem>();

            // Double quotes are removed so the URL stays one quoted argument; null becomes empty.
            var safeUrl = (url ?? string.Empty).Replace("\"", string.Empty);

            var psi = new ProcessStartInfo
            {
                FileName = "yt-dlp.exe",
                Arguments = $"-F -- \"{safeUrl}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using (var p = Process.Start(psi))
            {
                while (!p.StandardOutput.EndOfStream)
                {
                    var line = p.StandardOutput.ReadLine();
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // The blank check above keeps line[0] in range; only digit-led lines reach the
                    // parser.
                    if (!char.IsDigit(line[0])) continue;

                    var item = YouTubeFormatItem.TryParse(line);
                    if (item != null)
                        list.Add(item);
                }
                // Called after the output is drained, so the process has exited before it is
                // disposed.
                p.WaitForExit();
            }

            return list;
        }
    }
}
