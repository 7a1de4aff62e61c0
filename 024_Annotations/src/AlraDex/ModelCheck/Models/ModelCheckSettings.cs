/*
 * Stores the tool's settings as XML and reads them back. Load falls back to a new default instance
 * whenever the file is absent, unreadable or fails to deserialize. Save writes to a side file,
 * swaps it in, and swallows every error.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Localization;

namespace AlraDex.ModelCheck.Models
{
	public partial class ModelCheckSettings
	{
		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ModelCheckSettings));

		public static ModelCheckSettings Load()
		{
			try
			{
				string path = FilePath;
				if (!File.Exists(path))
				{
					return new ModelCheckSettings();
				}
				using (FileStream stream = File.OpenRead(path))
				{
					// The as-cast plus ?? also turns a null or differently typed root into
					// defaults.
					return Serializer.Deserialize(stream) as ModelCheckSettings ?? new ModelCheckSettings();
				}
			}
			catch (Exception)
			{
				return new ModelCheckSettings();
			}
		}

		/// <summary>Writes to a temporary file first, so a half-saved settings file is never read back.</summary>
		public static void Save(ModelCheckSettings settings)
		{
			try
			{
				string path = FilePath;
				string directory = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(directory))
				{
					Directory.CreateDirectory(directory);
				}

				string temp = path + StringTable.GetString221();
				using (FileStream stream = File.Create(temp))
				{
					Serializer.Serialize(stream, settings ?? new ModelCheckSettings());
				}
				// File.Replace needs an existing destination, so the first save moves the side
				// file into place instead.
				if (File.Exists(path))
				{
					File.Replace(temp, path, null);
				}
				else
				{
					File.Move(temp, path);
				}
			}
			catch (Exception)
			{
				// The tool keeps working without remembered settings.
			}
		}

		public string MarkParam { get; set; } = string.Empty;
	}
}
