// Stand-in for the BelveNex utility library's file filter (host side): the files that a source path with masks names,
// filtered by exclude mask, dates, subfolders and attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelveNex.Utilities.v11.Filter
{
    /// <summary>What to list. The attribute states: 0 any, 1 the attribute must be set, 2 it must be clear.</summary>
    public class FilterConstruct
    {
        public string Source { get; set; }
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public bool RegularExpression { get; set; }
        public bool IsOlder { get; set; }
        public DateTime OlderDateTime { get; set; }
        public bool IsNewer { get; set; }
        public DateTime NewerDateTime { get; set; }
        public bool SubFolder { get; set; }
        public int Readonly { get; set; }
        public int Archive { get; set; }
        public int System { get; set; }
        public int Hidden { get; set; }
        public int Compressed { get; set; }
        public int Encrypted { get; set; }
    }

    public class FileFilter
    {
        /// <summary>Set from another thread to stop a listing under way.</summary>
        public bool StopExecution { get; set; }

        /// <summary>The files named by Source: a folder and mask, more masks in that folder joined by '|' ("dir/*.png|*.jpg").</summary>
        public List<string> GetFileList(FilterConstruct filter)
        {
            string[] parts = filter.Source.Split('|');
            string directory = Path.GetDirectoryName(parts[0]);
            RegexOptions options = filter.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            Regex[] masks = parts.Select(p => MaskToRegex(Path.GetFileName(p), options)).ToArray();
            Regex exclude = string.IsNullOrEmpty(filter.ExcludeMask) ? null
                : filter.RegularExpression ? new Regex(filter.ExcludeMask, options) : MaskToRegex(filter.ExcludeMask, options);
            var attributes = new[]
            {
                (filter.Readonly, FileAttributes.ReadOnly), (filter.Archive, FileAttributes.Archive), (filter.System, FileAttributes.System),
                (filter.Hidden, FileAttributes.Hidden), (filter.Compressed, FileAttributes.Compressed), (filter.Encrypted, FileAttributes.Encrypted)
            };

            var files = new List<string>();
            var search = filter.SubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (string file in Directory.EnumerateFiles(directory, "*", search).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (StopExecution)
                    break;
                string name = Path.GetFileName(file);
                if (!masks.Any(m => m.IsMatch(name)) || (exclude != null && exclude.IsMatch(name)))
                    continue;
                DateTime written = File.GetLastWriteTime(file);
                if ((filter.IsOlder && written >= filter.OlderDateTime) || (filter.IsNewer && written <= filter.NewerDateTime))
                    continue;
                FileAttributes has = File.GetAttributes(file);
                if (attributes.Any(a => (a.Item1 == 1 && (has & a.Item2) == 0) || (a.Item1 == 2 && (has & a.Item2) != 0)))
                    continue;
                files.Add(file);
            }
            return files;
        }

        private static Regex MaskToRegex(string mask, RegexOptions options)
        {
            string pattern = Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".");
            return new Regex("^" + pattern + "$", options);
        }
    }
}
