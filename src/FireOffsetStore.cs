/*
 * Keeps one camera-relative point of three floats per name in a dictionary and mirrors it to a
 * tab-separated UTF-8 file. Load replaces the dictionary with whatever the file parses to, Set
 * reports whether a point differs from the stored one beyond Tolerance on any axis, and Save
 * rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MycopunkThrowPreview
{
    /// <summary>
    /// Where each grenade leaves the hand, relative to the camera, kept in a tab-separated file.
    ///
    /// Changes within Tolerance are not news, so the file is not rewritten for float jitter.
    /// </summary>
    internal sealed class FireOffsetStore
    {
        public const float Tolerance = 0.01f;

        private const string Header = "# grenade\tright_m\tup_m\tforward_m  (Mycopunk Throw Preview: fire point relative to the camera)";

        private readonly string _path;
        private readonly Dictionary<string, float[]> _offsets = new Dictionary<string, float[]>();

        public FireOffsetStore(string path)
        {
            _path = path;
        }

        public int Count => _offsets.Count;

        public bool TryGet(string name, out float x, out float y, out float z)
        {
            // Outputs are zeroed on a miss; a null name counts as a miss.
            x = y = z = 0f;

            if (name == null || !_offsets.TryGetValue(name, out var value))
                return false;

            x = value[0];
            y = value[1];
            z = value[2];
            return true;
        }

        /// <summary>Record a fire point. True when that changed the in-memory set.</summary>
        public bool Set(string name, float x, float y, float z)
        {
            // Tabs and newlines would split the saved line into other fields or records.
            if (string.IsNullOrEmpty(name) || name.IndexOf('\t') >= 0 || name.IndexOf('\n') >= 0)
                return false;

            // Each axis is checked on its own: stored (0.050, -0.250, 0.030) against (0.058,
            // -0.250, 0.030) differs by 0.008, so nothing changes.
            if (_offsets.TryGetValue(name, out var known)
                && Math.Abs(known[0] - x) <= Tolerance
                && Math.Abs(known[1] - y) <= Tolerance
                && Math.Abs(known[2] - z) <= Tolerance)
                return false;

            _offsets[name] = new[] { x, y, z };
            return true;
        }

        /// <summary>Replaces whatever is in memory. A missing file is the normal first run.</summary>
        public void Load()
        {
            _offsets.Clear();

            if (!File.Exists(_path))
                return;

            foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                Parse(line, _offsets);
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var text = new StringBuilder();
            text.Append(Header).Append('\n');

            // Ordinal sorting makes the same set produce the same file.
            var names = new List<string>(_offsets.Keys);
            names.Sort(StringComparer.Ordinal);

            foreach (var name in names)
            {
                var value = _offsets[name];
                text.Append(name).Append('\t').Append(F(value[0]))
                    .Append('\t').Append(F(value[1]))
                    .Append('\t').Append(F(value[2])).Append('\n');
            }

            // If writing the temporary file fails, the previous file is left untouched.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));

            if (File.Exists(_path))
                File.Replace(temp, _path, null);
            else
                File.Move(temp, _path);
        }

        internal static void Parse(string line, Dictionary<string, float[]> into)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                return;

            var fields = line.Split('\t');
            // Lines with fewer than four fields or no name are dropped, extra fields are ignored,
            // an unreadable number drops the whole line, and a later line for a name overwrites an
            // earlier one.
            if (fields.Length < 4 || fields[0].Length == 0)
                return;

            if (float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                && float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                into[fields[0]] = new[] { x, y, z };
        }

        /// <summary>
        /// Three decimals in the invariant culture: -0.2504 is written as -0.250 and reads back on
        /// any locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.000", CultureInfo.InvariantCulture);
    }
}
