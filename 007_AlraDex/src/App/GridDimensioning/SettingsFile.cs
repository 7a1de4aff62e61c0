using System;
using System.IO;
using System.Xml.Serialization;
using Resources;

namespace App.GridDimensioning
{
    /// <summary>
    /// Settings files that may be cut off by hand or broken by an older version:
    /// reading them may not throw, and a broken file is set aside instead of
    /// being read again on every next start.
    /// </summary>
    public static partial class SettingsFile
    {
        /// <summary>
        /// An unreadable file is set aside and the settings start fresh, with a
        /// message saying what happened.
        /// </summary>
        public static T LoadFile<T>(string path, XmlSerializer serializer, out string problem)
            where T : class
        {
            problem = null;

            // A missing file is a normal first run: null comes back with no problem and nothing is
            // moved.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                using (var stream = File.OpenRead(path))
                {
                    // A file that reads but holds some other root type still counts as broken.
                    if (serializer.Deserialize(stream) is T loaded)
                    {
                        return loaded;
                    }
                }

                problem = StringTable.GetString61();
            }
            catch (Exception ex)
            {
                problem = Describe(ex);
            }

            // The stream is closed by now, so the file can be moved.
            var name = Path.GetFileName(path);
            var renamed = MoveAside(path);
            // The message says where the file went, or that it could not be moved when renaming
            // failed.
            problem = renamed != null
                ? StringTable.GetString62() + name + StringTable.GetString63() + problem + StringTable.GetString65() + Path.GetFileName(renamed) + StringTable.GetString66()
                : StringTable.GetString62() + name + StringTable.GetString63() + problem + StringTable.GetString64();

            // Null even with a problem set, so every store falls back to its defaults.
            return null;
        }

        /// <summary>
        /// Moves the broken file out of the way under a free name, so its
        /// content is not lost.
        /// </summary>
        public static string MoveAside(string path)
        {
            try
            {
                // A time stamp is appended so that earlier broken copies are kept.
                var corrupt = path + StringTable.GetString70() + DateTime.Now.ToString(StringTable.GetString71());
                var unique = corrupt;
                int copy = 2;
                // If the stamped name is taken by a file or a folder, a counter starting at 2 is
                // added until the name is free.
                while (File.Exists(unique) || Directory.Exists(unique))
                {
                    unique = corrupt + StringTable.GetString72() + copy;
                    copy++;
                }

                File.Move(path, unique);
                return unique;
            }
            catch
            {
                // No place to put it aside.
                return null;
            }
        }

        private static string Describe(Exception ex)
        {
            // Access denial is checked before IOException because the more specific types must
            // match first.
            if (ex is UnauthorizedAccessException)
            {
                return StringTable.GetString73();
            }

            // XmlSerializer reports malformed content as an InvalidOperationException.
            if (ex is InvalidOperationException)
            {
                return StringTable.GetString74();
            }

            // DirectoryNotFoundException derives from IOException, so it has to be tested before
            // it.
            if (ex is DirectoryNotFoundException)
            {
                return StringTable.GetString75();
            }

            if (ex is IOException)
            {
                return StringTable.GetString76();
            }

            // Any other error falls back to the malformed-content text.
            return StringTable.GetString74();
        }
    }
}
