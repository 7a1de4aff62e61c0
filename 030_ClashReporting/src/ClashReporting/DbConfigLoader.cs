/*
 * Locates and reads the clash database connection from a JSON config file under a shared data
 * root. Two candidate paths, current then legacy, are built from the same root and checked in that
 * order. FindExistingConfig takes the first that exists, while LoadFirstValid takes the first that
 * parses into usable settings. ReadDbSettings maps the clashDatabase section to DbSettings,
 * filling in a default port and database and returning null on any problem. The status builders
 * describe either the found file or both searched paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

using Strings;
using AlraDex.Core.Db;

namespace ClashReporting
{
	// Seznam připojení, která se hledají v pořadí.
	// Starý soubor složky RvtUniversalExporter se hledá také kvůli historickému stavu.
	public static class DbConfigLoader
	{
		private const string FileName = "config.json";
		private const string FolderName = "Telretia";
		private const string LegacyFolderName = "RvtUniversalExporter";

		public static string GetConfigPath(string rootFolder = null)
		{
			// A non-blank rootFolder replaces the machine data root for both candidate paths.
			return System.IO.Path.Combine(GetDataRoot(rootFolder), StringTable.GetString504(), StringTable.GetString505());
		}

		public static string GetLegacyConfigPath(string rootFolder = null)
		{
			return System.IO.Path.Combine(GetDataRoot(rootFolder), StringTable.GetString506(), StringTable.GetString505());
		}

		public static IList<string> GetCandidatePaths(string rootFolder = null)
		{
			return new[] { GetConfigPath(rootFolder), GetLegacyConfigPath(rootFolder) };
		}

		/// <summary>
		/// Returns the first candidate that exists on disk, or null. An exception while checking
		/// one path only skips that path.
		/// </summary>
		public static string FindExistingConfig(string rootFolder = null)
		{
			foreach (var candidate in GetCandidatePaths(rootFolder))
			{
				try
				{
					if (System.IO.File.Exists(candidate))
					{
						return candidate;
					}
				}
				catch
				{
				}
			}

			return null;
		}

		/// <summary>
		/// Unlike FindExistingConfig, a file that exists but is unreadable or has no host is
		/// skipped and the next candidate tried. foundPath stays null when no candidate qualifies.
		/// </summary>
		public static DbSettings LoadFirstValid(out string foundPath, string rootFolder = null)
		{
			foundPath = null;
            foreach (var candidate in GetCandidatePaths(rootFolder))
            {
                var settings = ReadDbSettings(candidate);
                if (settings != null)
                {
                    foundPath = candidate;
                    return settings;
                }
            }

			return null;
		}

		// Popis nalezeného nebo hledaných míst pro chybovou hlášku.
		public static string BuildConfigStatusMessage(string rootFolder = null)
		{
			var existing = FindExistingConfig(rootFolder);
			return existing != null
				? existing + StringTable.GetString507()
				: StringTable.GetString508() + GetConfigPath(rootFolder) + StringTable.GetString509() + GetLegacyConfigPath(rootFolder) + StringTable.GetString510();
		}

		// Totéž jako BuildConfigStatusMessage, jen s jiným textem.
		public static string BuildConfigStatusDetail(string rootFolder = null)
		{
			var existing = FindExistingConfig(rootFolder);
			return existing != null
				? StringTable.GetString511() + existing + StringTable.GetString512()
				: StringTable.GetString513() + GetConfigPath(rootFolder) + StringTable.GetString514() + GetLegacyConfigPath(rootFolder) + StringTable.GetString515();
		}

		/// <summary>
		/// Any failure, such as a missing file, bad JSON or an I/O error, yields null instead of
		/// throwing.
		/// </summary>
		public static DbSettings ReadDbSettings(string path)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
				{
					return null;
				}

                ConfigRoot config;
                using (var stream = File.OpenRead(path))
                {
                    config = ParseConfig(stream);
                }

                // Použije se jen blok clashDatabase.
                var section = config == null ? null : config.clashDatabase;
                // A section without a Host counts as absent, so a file giving only a port or a
                // name is treated like no file.
                if (section == null || string.IsNullOrWhiteSpace(section.Host))
                {
                    return null;
                }

                // A port of zero or less becomes 3307, and a blank Name becomes the default
                // database name. User and password are copied as given, possibly null.
                return new DbSettings
                {
                    Host = section.Host,
                    Port = section.Port > 0 ? section.Port : 3307,
                    User = section.User,
                    Password = section.password,
                    Database = string.IsNullOrWhiteSpace(section.Name) ? StringTable.GetString516() : section.Name,
                };
            }
            catch
            {
                return null;
            }
		}

		// Společná datová složka všech nástrojů.
		private static string GetDataRoot(string rootFolder)
		{
			// Picks the root in this order: the explicit argument, the common application data
			// folder, an environment variable, and finally the system drive's root followed by
			// that variable's name.
			if (!string.IsNullOrWhiteSpace(rootFolder))
			{
				return rootFolder;
			}

			// ProgramData.
			var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			if (!string.IsNullOrWhiteSpace(commonData))
			{
				return commonData;
			}

			var fromEnvironment = Environment.GetEnvironmentVariable(StringTable.GetString517());
            if (!string.IsNullOrWhiteSpace(fromEnvironment))
            {
                return fromEnvironment;
            }

            return Path.GetPathRoot(Environment.SystemDirectory) + StringTable.GetString517();
        }

        private static ConfigRoot ParseConfig(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                // Names match case-insensitively, so clashDatabase and the section keys accept any
                // casing. An empty or malformed file throws, which ReadDbSettings catches.
                return JsonSerializer.Deserialize<ConfigRoot>(reader.ReadToEnd(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }

        public class ConfigRoot
        {
            public DbConfigSection clashDatabase
            {
                get;
                set;
            }
        }

        public class DbConfigSection
        {
            public string Host
            {
                get;
                set;
            }

            public int Port
            {
                get;
                set;
            }

            public string User
            {
                get;
                set;
            }

            public string password
            {
                get;
                set;
            }

            public string Name
            {
                get;
                set;
            }
        }
    }
}
