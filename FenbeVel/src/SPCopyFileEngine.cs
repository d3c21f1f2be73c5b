/*
 * Parses and edits shared parameter text files as plain lines, with no Revit call. Load turns a
 * file into groups and parameters for display. Apply takes a change set, checks group deletions
 * against their parameters, makes a backup, then removes and inserts lines and rewrites the file.
 * Both go through ReadLines, which detects the encoding so Apply can write back in the same one.
 * New GROUP and PARAM lines go after the last line of their kind, or after the section header,
 * which EnsureHeader adds first when it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FenbeVel
{
    /// <summary>One PARAM line of a shared parameter file; Parts holds all its tab-separated fields.</summary>
    public sealed class SPCopyFileParameter
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public string DataType { get; set; }
        /// <summary>
        /// Taken from the GROUP line whose id matches GroupId, ignoring case; empty when the file
        /// has no such group.
        /// </summary>
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public string[] Parts { get; set; }
    }

    /// <summary>One GROUP line: its id and name.</summary>
    public sealed class SPCopyFileGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Parsed content of one file as returned by Load; groups and parameters keep the file's order.
    /// </summary>
    public sealed class SPCopyFileDocument
    {
        public List<SPCopyFileGroup> Groups { get; } = new List<SPCopyFileGroup>();
        public List<SPCopyFileParameter> Parameters { get; } = new List<SPCopyFileParameter>();
    }

    /// <summary>The pending edits of one side, written in one go by SPCopyFileEngine.Apply.</summary>
    public sealed class SPCopyFileChangeSet
    {
        /// <summary>
        /// When true, Apply also removes every parameter of a deleted group; when false, deleting a
        /// group that still holds parameters not listed in RowsToDelete throws.
        /// </summary>
        public bool DeleteParametersInGroups { get; set; }
        public List<SPCopyFileRow> RowsToAdd { get; } = new List<SPCopyFileRow>();
        public List<SPCopyFileRow> RowsToDelete { get; } = new List<SPCopyFileRow>();
        public List<SPCopyFileGroupModel> GroupsToAdd { get; } = new List<SPCopyFileGroupModel>();
        public List<SPCopyFileGroupModel> GroupsToDelete { get; } = new List<SPCopyFileGroupModel>();

        /// <summary>
        /// The DeleteParametersInGroups flag on its own does not count as a change.
        /// </summary>
        public bool HasChanges => RowsToAdd.Count > 0 || RowsToDelete.Count > 0 || GroupsToAdd.Count > 0 || GroupsToDelete.Count > 0;
    }

    /// <summary>
    /// Summary is a one-line count of what Apply did; BackupPath is the copy made before writing.
    /// </summary>
    public sealed class SPCopyFileApplyResult
    {
        public string Summary { get; set; }
        public string BackupPath { get; set; }
    }

    /// <summary>
    /// Reads and writes shared parameter text files (*META/META, *GROUP/GROUP id name,
    /// *PARAM/PARAM guid name datatype datacategory group visible description usermodifiable
    /// hidewhennovalue; tab-separated, UTF-16LE or UTF-8). No Revit call.
    /// </summary>
    public static class SPCopyFileEngine
    {
        /// <summary>
        /// Written by EnsureHeader when a file has no *PARAM line, so added PARAM lines have a
        /// section to go under.
        /// </summary>
        private const string ParamHeader = "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE";

        public static SPCopyFileDocument Load(string path)
        {
            // The detected encoding is only needed when writing, so Load discards it.
            List<string> lines = ReadLines(path, out _);
            var doc = new SPCopyFileDocument();
            // Groups are read in a first pass so a PARAM line can resolve its group name even when
            // it comes before its GROUP line.
            foreach (string line in lines)
            {
                // Lines that are neither GROUP nor PARAM, such as headers, META lines and blanks,
                // are ignored.
                string[] p = line.Split('\t');
                if (p[0] == "GROUP" && p.Length >= 3)
                    doc.Groups.Add(new SPCopyFileGroup { Id = p[1].Trim(), Name = p[2] });
            }
            foreach (string line in lines)
            {
                string[] p = line.Split('\t');
                if (p[0] != "PARAM") continue;
                // A PARAM line needs at least GUID, name, data type, category and group id.
                if (p.Length < 6 || !Guid.TryParse(p[1].Trim().Trim('{', '}'), out Guid guid))
                    throw new InvalidDataException("Invalid PARAM line: " + line);
                string groupId = p[5].Trim();
                doc.Parameters.Add(new SPCopyFileParameter
                {
                    Guid = guid,
                    Name = p[2],
                    DataType = p[3],
                    GroupId = groupId,
                    GroupName = doc.Groups.FirstOrDefault(g => string.Equals(g.Id, groupId, StringComparison.OrdinalIgnoreCase))?.Name ?? string.Empty,
                    Parts = p
                });
            }
            return doc;
        }

        /// <summary>
        /// Copies the file to a backup beside it, then deletes, adds and writes the changes in the
        /// file's own encoding. Added rows whose GUID or name the file already has are skipped.
        /// </summary>
        public static SPCopyFileApplyResult Apply(string path, SPCopyFileChangeSet changes)
        {
            // The whole file is handled as a list of lines and written back once at the end, so an
            // exception before the write leaves the file as it was.
            List<string> lines = ReadLines(path, out Encoding encoding);

            // Groups to delete are matched by name, ignoring case, but removed by id, since PARAM
            // lines refer to their group by id.
            var groupIdsToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                string[] p = line.Split('\t');
                if (p[0] == "GROUP" && p.Length >= 3 && changes.GroupsToDelete.Any(g => string.Equals(g.GroupName, p[2], StringComparison.OrdinalIgnoreCase)))
                    groupIdsToDelete.Add(p[1].Trim());
            }

            // Rows to delete are identified by GUID only, whatever their name.
            var guidsToDelete = new HashSet<Guid>(changes.RowsToDelete.Select(r => r.Guid));
            // A group can only go with its parameters, or the file would name a group that does not exist.
            bool orphans = lines.Any(l => IsParam(l, out string[] p) && groupIdsToDelete.Contains(p[5].Trim()) && !guidsToDelete.Contains(GuidOf(p)));
            // This check runs before the backup is made, so a refused change set leaves neither a
            // backup nor an edited file.
            if (orphans && !changes.DeleteParametersInGroups)
                throw new InvalidOperationException("A group to delete still holds parameters; enable deleting the parameters inside groups.");

            // MakeBackupPath returns a name not yet taken, which File.Copy needs because it does
            // not overwrite by default.
            string backupPath = MakeBackupPath(path);
            File.Copy(path, backupPath);

            // Parameters go first, by GUID or by membership in a deleted group; RemoveAll returns
            // how many lines went, which feeds the summary.
            int deletedParams = lines.RemoveAll(l => IsParam(l, out string[] p) &&
                (guidsToDelete.Contains(GuidOf(p)) || (changes.DeleteParametersInGroups && groupIdsToDelete.Contains(p[5].Trim()))));
            // Group lines are removed by id, after their parameters.
            int deletedGroups = lines.RemoveAll(l => l.StartsWith("GROUP\t", StringComparison.Ordinal) && groupIdsToDelete.Contains(l.Split('\t')[1].Trim()));

            // Headers are ensured before any insert, because InsertAfterLast falls back to the
            // section header when no line of the kind is left.
            EnsureHeader(lines);
            int addedGroups = 0;
            foreach (SPCopyFileGroupModel g in changes.GroupsToAdd)
                if (GroupIdOf(lines, g.GroupName) == null && AddGroup(lines, g.GroupName)) addedGroups++;

            int addedParams = 0, skipped = 0;
            foreach (SPCopyFileRow row in changes.RowsToAdd)
            {
                // The duplicate check runs against the file after deletions and earlier additions,
                // so a parameter deleted in this same change set can be added back, and two rows
                // sharing a GUID or name add only once.
                if (string.IsNullOrWhiteSpace(row.ParameterName) || lines.Any(l => IsParam(l, out string[] p) &&
                    (GuidOf(p) == row.Guid || string.Equals(p[2], row.ParameterName, StringComparison.OrdinalIgnoreCase))))
                {
                    skipped++;
                    continue;
                }

                // Rows without a group go into a group named Data, created if missing.
                string groupName = string.IsNullOrWhiteSpace(row.SpFileGroup) ? "Data" : row.SpFileGroup;
                if (GroupIdOf(lines, groupName) == null && AddGroup(lines, groupName)) addedGroups++;

                // Copied rows keep their category, visibility, description and flags; new rows are visible, modifiable, shown when empty.
                string[] raw = row.RawParts ?? Array.Empty<string>();
                // Fields are reused by position when the raw line has them: for example, a raw
                // line with only six fields gets visible 1, an empty description, modifiable 1 and
                // hide-when-empty 0.
                string Part(int i, string fallback) => raw.Length > i ? raw[i] : fallback;
                // The GUID is written in its default hyphenated form without braces, and the group
                // column holds the id looked up after the group may have been added above.
                string line = string.Join("\t", "PARAM", row.Guid.ToString(), row.ParameterName.Trim(), row.DataType ?? "TEXT",
                    Part(4, ""), GroupIdOf(lines, groupName), Part(6, "1"), Part(7, ""), Part(8, "1"), Part(9, "0"));
                // New parameters go after the last PARAM line, or right after the *PARAM header in
                // a file that has none.
                InsertAfterLast(lines, "PARAM\t", "*PARAM\t", line);
                addedParams++;
            }

            // Lines are rejoined with CRLF plus a final CRLF; the encoding object from ReadLines
            // decides whether a byte order mark is written, so a file keeps its mark or its lack
            // of one.
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", encoding);

            string summary = $"Added {addedParams} SP, deleted {deletedParams} SP, added {addedGroups} group(s), deleted {deletedGroups} group(s).";
            if (skipped > 0) summary += $" Skipped {skipped} SP already in the file.";
            return new SPCopyFileApplyResult { Summary = summary, BackupPath = backupPath };
        }

        /// <summary>
        /// A PARAM line with fewer than six fields is not treated as a parameter, so callers can
        /// index parts[5] directly.
        /// </summary>
        private static bool IsParam(string line, out string[] parts)
        {
            parts = line.Split('\t');
            return parts[0] == "PARAM" && parts.Length >= 6;
        }

        /// <summary>
        /// An unreadable GUID maps to Guid.Empty rather than throwing.
        /// </summary>
        private static Guid GuidOf(string[] parts) =>
            Guid.TryParse(parts[1].Trim().Trim('{', '}'), out Guid g) ? g : Guid.Empty;

        /// <summary>
        /// Returns the trimmed id of the first GROUP line with that name, ignoring case, or null
        /// when none matches.
        /// </summary>
        private static string GroupIdOf(List<string> lines, string groupName)
        {
            foreach (string line in lines)
            {
                string[] p = line.Split('\t');
                if (p[0] == "GROUP" && p.Length >= 3 && string.Equals(p[2], groupName, StringComparison.OrdinalIgnoreCase))
                    return p[1].Trim();
            }
            return null;
        }

        /// <summary>Adds a GROUP line with the next free numeric id.</summary>
        private static bool AddGroup(List<string> lines, string groupName)
        {
            // Blank names add nothing and return false, so callers do not count them.
            if (string.IsNullOrWhiteSpace(groupName)) return false;
            int max = 0;
            foreach (string line in lines)
            {
                string[] p = line.Split('\t');
                // Non-numeric ids are ignored when finding the maximum: with ids 1, 2 and 7 the
                // new group gets 8, and a file with no numeric id starts at 1.
                if (p[0] == "GROUP" && p.Length >= 3 && int.TryParse(p[1], out int id) && id > max) max = id;
            }
            InsertAfterLast(lines, "GROUP\t", "*GROUP\t", "GROUP\t" + (max + 1) + "\t" + groupName.Trim());
            return true;
        }

        /// <summary>
        /// With no line of the kind and no header, at is -1 and the line goes to the top of the
        /// list.
        /// </summary>
        private static void InsertAfterLast(List<string> lines, string kind, string header, string line)
        {
            int at = lines.FindLastIndex(l => l.StartsWith(kind, StringComparison.Ordinal));
            if (at < 0) at = lines.FindIndex(l => l.StartsWith(header, StringComparison.Ordinal));
            lines.Insert(at + 1, line);
        }

        /// <summary>A file without the section headers gets the standard ones.</summary>
        private static void EnsureHeader(List<string> lines)
        {
            // A missing *META section gets its header and a version line at the very top.
            if (!lines.Any(l => l.StartsWith("*META\t", StringComparison.Ordinal)))
                lines.InsertRange(0, new[] { "*META\tVERSION\tMINVERSION", "META\t2\t1" });
            // *GROUP goes after the last META line.
            if (!lines.Any(l => l.StartsWith("*GROUP\t", StringComparison.Ordinal)))
                lines.Insert(lines.FindLastIndex(l => l.StartsWith("META\t", StringComparison.Ordinal)) + 1, "*GROUP\tID\tNAME");
            if (!lines.Any(l => l.StartsWith("*PARAM\t", StringComparison.Ordinal)))
            {
                // *PARAM goes after the last group line or the *GROUP header, keeping the sections
                // in META, GROUP, PARAM order.
                int lastGroup = lines.FindLastIndex(l => l.StartsWith("GROUP\t", StringComparison.Ordinal) || l.StartsWith("*GROUP\t", StringComparison.Ordinal));
                lines.Insert(lastGroup + 1, ParamHeader);
            }
        }

        private static string MakeBackupPath(string path)
        {
            // The backup sits in the same folder as the file.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // The stem is the file name plus _backup_ and the local time to the second; the
            // extension is always .txt.
            string stem = Path.GetFileNameWithoutExtension(path) + "_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string candidate = Path.Combine(dir, stem + ".txt");
            // If that name exists, for example two backups in the same second, _2, _3 and so on
            // are tried until one is free.
            for (int i = 2; File.Exists(candidate); i++)
                candidate = Path.Combine(dir, stem + "_" + i + ".txt");
            return candidate;
        }

        /// <summary>Reads the lines in the file's encoding: UTF-16LE by its mark or its zero high bytes, else UTF-8.</summary>
        private static List<string> ReadLines(string path, out Encoding encoding)
        {
            byte[] raw = File.ReadAllBytes(path);
            int preamble = 0;
            // An FF FE mark means UTF-16LE; the encoding is built to emit the mark again on write,
            // and the two mark bytes are skipped when decoding.
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) { encoding = new UnicodeEncoding(false, true); preamble = 2; }
            else if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) { encoding = new UTF8Encoding(true); preamble = 3; }
            else
            {
                // Without a mark, the odd bytes among the first 200 are checked: ASCII text in
                // UTF-16LE has a zero in every high byte, so 200 bytes give 100 zeros against a
                // threshold of more than 33 (200 / 6), while UTF-8 text gives almost none.
                int zeros = 0, n = Math.Min(raw.Length, 200);
                for (int i = 1; i < n; i += 2) if (raw[i] == 0) zeros++;
                // An empty file counts as UTF-8 without a mark.
                encoding = n > 0 && zeros > n / 6 ? new UnicodeEncoding(false, false) : new UTF8Encoding(false);
            }
            // CRLF is normalised to LF before splitting, so both line endings read the same.
            var lines = encoding.GetString(raw, preamble, raw.Length - preamble).Replace("\r\n", "\n").Split('\n').ToList();
            // A final newline leaves one empty entry; it is removed so rewriting with a trailing
            // CRLF does not add a blank line each time.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines;
        }
    }
}
