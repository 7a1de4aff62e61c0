using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using AlraDex.Apartments.Models;
using AlraDex.Core;
using AlraDex.Core.Views;

namespace AlraDex.Apartments.Services
{
	/// <summary>
	/// Источники квартирографии: хранятся как XML в папке профиля, рядом лежит резервная копия.
	/// </summary>
	public static class SourceStore
	{
		public static string FilePath
		{
			get { return ProfileFolder.PathOf("apartments-sources.xml"); }
		}

		static string TempPath
		{
			get { return FilePath + ".tmp"; }
		}

		static string BackupPath
		{
			get { return FilePath + ".bak"; }
		}

		static string LegacyPath
		{
			get { return ProfileFolder.PathOf("apartments-rules.txt"); }
		}

		public static List<SourceSet> Load()
		{
			// An unreadable or empty main file falls back to the .bak copy; only when both fail
			// does migration from the old rules file run.
			var sets = Read(FilePath) ?? Read(BackupPath);
			if (sets != null)
			{
				// Names are normalised on every load, so sets read from either file get the same
				// treatment.
				RenameOldCopies(sets);
				return sets;
			}

			var legacy = Migrate();
			// The caller always gets at least one set, even on a first run with no files.
			return legacy ?? new List<SourceSet> { SourceSet.Default() };
		}

		/// <summary>Приводит имена копий к новому виду; если такое имя уже занято, старая копия убирается.</summary>
		public static int RenameOldCopies(IList<SourceSet> sets)
		{
			if (sets == null)
				return 0;

			int fixed_ = 0;
			for (int i = 0; i < sets.Count; i++)
			{
				SourceSet set = sets[i];
				if (set == null)
					continue;

				string fresh = ApartmentsSettings.RenameOldCopy(set.Name);
				if (string.Equals(fresh, set.Name, StringComparison.Ordinal))
					continue;

				bool taken = false;
				// The name check ignores case in the current culture, so a fresh name equal to
				// another set's name in any casing counts as taken.
				for (int j = 0; j < sets.Count && !taken; j++)
					taken = j != i && sets[j] != null && string.Equals(sets[j].Name, fresh, StringComparison.CurrentCultureIgnoreCase);

				if (taken)
				{
					/* Копия с таким именем уже есть — старая лишняя. */
					sets.RemoveAt(i);
					// Step back after RemoveAt so the element that moved into slot i is not
					// skipped.
					i--;
				}
				else
				{
					set.Name = fresh;
				}

				// Counts both renamed and removed sets.
				fixed_++;
			}

			return fixed_;
		}

		/* Файл может отсутствовать (первый запуск) или быть битым — тогда null,
		   и дальше берётся резервная копия, а за ней миграция. */
		static List<SourceSet> Read(string path)
		{
			try
			{
				if (!File.Exists(path))
					return null;

				using (FileStream stream = File.OpenRead(path))
				{
					var serializer = new XmlSerializer(typeof(List<SourceSet>));
					object root = serializer.Deserialize(stream);
					var sets = root as List<SourceSet>;
					// An empty list is treated like a missing file, so an empty save cannot hide
					// the backup.
					return sets != null && sets.Count > 0 ? sets : null;
				}
			}
			catch
			{
				return null;
			}
		}

		/* Первый запуск на существующем профиле: прежние правила лежат в apartments-rules.txt
		   строками ИМЯ|ВИД|КОЭФФИЦИЕНТ. Если правила нашлись — из них собирается источник
		   «Перенесённые правила», а рядом кладётся источник по умолчанию. */
		static List<SourceSet> Migrate()
		{
			try
			{
				if (!File.Exists(LegacyPath))
					return null;

				var first = new SourceSet { Name = "Перенесённые правила" };
				foreach (string line in File.ReadAllLines(LegacyPath))
				{
					string[] parts = line.Split('|');
					if (parts.Length < 3)
						continue;

					double number;
					// A factor that does not parse as an invariant-culture number becomes 1 rather
					// than dropping the row.
					if (!double.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
						number = 1;

					first.Matrix.Add(new MatrixRow { Name = parts[0].Trim(), Kind = LegacyKind(parts[1].Trim()), Factor = number, Priority = 100 });
				}

				// A rules file with no line of three or more fields gives nothing to migrate, and
				// the default set is used.
				if (first.Matrix.Count == 0)
					return null;

				// The migrated set has only matrix rows of its own, so it borrows the default
				// set's types.
				first.Types.AddRange(SourceSet.Default().Types);
				return new List<SourceSet> { first, SourceSet.Default() };
			}
			catch
			{
				return null;
			}
		}

		static RoomKind LegacyKind(string value)
		{
			switch (value)
			{
				case "Living": return RoomKind.Living;
				case "Summer": return RoomKind.Unheated;
				case "Outside": return RoomKind.Outside;
				// Any kind other than the three known words, including an empty one, maps to
				// Service.
				default: return RoomKind.Service;
			}
		}

		/// <summary>
		/// Записывает источники: сначала во временный файл, затем заменой, прежний файл остаётся в .bak.
		/// Возвращает null при успехе, иначе текст ошибки, о которой пользователь уже предупреждён.
		/// </summary>
		public static string Save(IList<SourceSet> sets)
		{
			string path = FilePath;
			string temp = TempPath;
			string backup = BackupPath;
			// Read before writing, because it decides between Replace and Move and which disk
			// state is reported on failure.
			bool hadOld = File.Exists(path);

			try
			{
				string directory = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
					Directory.CreateDirectory(directory);

				using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					var serializer = new XmlSerializer(typeof(List<SourceSet>));
					serializer.Serialize(stream, sets.ToList());
					// Flush(true) pushes the data to disk before the swap, so the replace never
					// installs a partly written file.
					stream.Flush(true);
				}
			}
			catch (Exception ex)
			{
				TryDelete(temp);
				return Report(RevitErrors.Explain(ex), hadOld ? DiskState.Kept : DiskState.NotCreated);
			}

			string cause;
			try
			{
				// File.Replace needs an existing target; the second check covers the file
				// vanishing since hadOld was read.
				if (hadOld && File.Exists(path))
					File.Replace(temp, path, backup, true);
				else
					File.Move(temp, path);

				return null;
			}
			catch (Exception ex)
			{
				cause = RevitErrors.Explain(ex);
			}

			/* Замена могла сорваться на полпути: смотрим, что осталось на диске,
			   и сообщаем только тогда, когда новые источники не на месте. */
			DiskState? state = Recover(path, temp, backup, hadOld);
			// A null state means the new sources ended up in place despite the exception, so no
			// error is returned.
			if (!state.HasValue)
				return null;

			return Report(cause, state.Value);
		}

		/// <summary>Разбирает, что осталось на диске после сорвавшейся замены. null — новые источники в файле.</summary>
		static DiskState? Recover(string path, string temp, string backup, bool hadOld)
		{
			if (File.Exists(path))
			{
				// With the target present and the temp gone, the replace did finish; with the temp
				// still there, the target is still the old file.
				if (!File.Exists(temp))
					return null;

				TryDelete(temp);
				return hadOld ? DiskState.Kept : DiskState.NotCreated;
			}

			// Target missing but temp present: finish the move by hand.
			if (File.Exists(temp) && TryMove(temp, path))
				return null;

			TryDelete(temp);
			if (hadOld && File.Exists(backup))
				return TryMove(backup, path) ? DiskState.Kept : DiskState.InBackup;

			return hadOld ? DiskState.Missing : DiskState.NotCreated;
		}

		static string Report(string error, DiskState state)
		{
			string tail;
			switch (state)
			{
				case DiskState.NotCreated: tail = "Файл источников на диске не создан."; break;
				case DiskState.InBackup: tail = "Прежние источники остались в резервной копии, при следующем открытии окна они прочитаются из неё."; break;
				case DiskState.Missing: tail = "Файла источников на диске нет."; break;
				default: tail = "На диске остался прежний файл."; break;
			}

			// The dialog is shown here, so callers must not warn again; they get only the error
			// text.
			TelretiaDialog.Message(null, "Не удалось сохранить источники квартирографии. " + tail + Environment.NewLine + Environment.NewLine + error, "AlraDex: Квартирография");
			return error;
		}

		static bool TryMove(string from, string to)
		{
			try
			{
				File.Move(from, to);
				return true;
			}
			catch
			{
				return false;
			}
		}

		static void TryDelete(string path)
		{
			try
			{
				if (File.Exists(path))
					File.Delete(path);
			}
			catch
			{
				/* Лишний временный файл рядом с источниками безвреден. */
			}
		}

		public static string UniqueName(IList<SourceSet> sets, string wanted)
		{
			if (string.IsNullOrWhiteSpace(wanted))
				wanted = "Набор";

			bool free = sets.All(s => !string.Equals(s.Name, wanted, StringComparison.CurrentCultureIgnoreCase));
			if (free)
				return wanted;

			// Suffixes run from (2) to (499); after that a short random tail is used instead.
			for (int n = 2; n < 500; n++)
			{
				string candidate = wanted + " (" + n.ToString(System.Globalization.CultureInfo.CurrentCulture) + ")";
				// Despite its name, true here means no set has this candidate name, so it is free.
				bool taken = sets.All(s => !string.Equals(s.Name, candidate, StringComparison.CurrentCultureIgnoreCase));
				if (taken)
					return candidate;
			}

			return wanted + " " + Guid.NewGuid().ToString("N").Substring(0, 4);
		}

		enum DiskState
		{
			/// <summary>
			/// Kept: the previous file is still the main file.
			/// </summary>
			Kept,
			NotCreated,
			/// <summary>
			/// InBackup: the old sources exist only as the .bak copy.
			/// </summary>
			InBackup,
			Missing
		}
	}
}
