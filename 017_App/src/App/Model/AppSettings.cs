using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core;

namespace App.Model
{
    /// <summary>Where the user's «key=value» settings stand, and how one key is written back.</summary>
    public static partial class AppSettings
    {
        static string PathOfFile => ProfileFolder.PathOf("openings-settings.txt");

        /// <summary>Sets the key, keeps the other keys, and writes the file again.</summary>
        static void Write(string key, string value)
        {
            Dictionary<string, string> settings = Read();
            settings[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(PathOfFile));
            File.WriteAllLines(PathOfFile, settings.Select(pair => pair.Key + "=" + pair.Value), System.Text.Encoding.UTF8);
        }
    }
}
