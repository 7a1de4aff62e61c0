using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace App.Store
{
	/// <summary>
	/// Opt-OUT usage telemetry for the exporter.
	/// 
	/// The feature is ON by default, and the host may record the user's choice through
	/// <see cref="SetEnabled"/>.
	///
	/// Fail-safe: sending is wrapped in try-catch and silently ignores all errors, so it can
	/// never throw into the exporter's workflow.
	/// </summary>
	public static class UsageLog
	{
		/// <summary>
		/// Whether telemetry is on. Setting it records the user's choice through the state class.
		/// </summary>
		public static bool Enabled { get => Preferences.Enabled; set => SetEnabled(value); }
		/// <summary>
		/// Records the user's choice and returns whether it was saved and, when turning telemetry
		/// off, whether the pending queue could be cleared.
		/// </summary>
		public static bool SetEnabled(bool enabled)
		{
			bool saved = Preferences.UpdateChoice(enabled);
			// TryClear runs only when turning telemetry off; the short-circuit skips it when
			// enabling.
			bool cleared = enabled || LogQueue.TryClear();
			LogQueue.Notify();
			// False if either the save or the queue clear failed.
			return saved && cleared;
		}
		/// <summary>
		/// Completes a deferred save, or re-reads the state file when it changed, and returns
		/// whether telemetry is on.
		/// </summary>
		internal static bool IsEnabledOnDisk()
		{
			return Preferences.RefreshIfChanged();
		}
		/// <summary>
		/// True when the state could be read and telemetry is switched off.
		/// </summary>
		internal static bool OptedOut => Preferences.OptedOut;
		/// <summary>True once the user has made an explicit choice.</summary>
		public static bool Chosen => Preferences.Chosen;
		/// <summary>Anonymous random per-installation GUID.</summary>
		public static string InstallId => Preferences.InstallId;

		/// <summary>
		/// One id per process, shared by every event of this run.
		/// </summary>
		private static readonly string Session = Guid.NewGuid().ToString();
		private static int _actions;
		/// <summary>
		/// Revit year supplied by the exporter at startup. Once set, it is attached to every event.
		/// </summary>
		internal static string RevitYear;

		// ------------------------------------------------------------------ public API

		/// <summary>
		/// Records that the exporter plug-in started, together with the OS version and the
		/// Revit build.
		/// </summary>
		public static void LogStartup(string revitYear, string revitBuild)
		{
			BuildInfoPayload payload = new BuildInfoPayload();
			payload.revitBuild = revitBuild;
			// Set before Send so the startup event itself carries the year.
			RevitYear = revitYear;
			LogQueue.Notify();
			Send(la.Messages.Hb(), new Action<StringBuilder>(payload.Write));
		}

		/// <summary>
		/// Records a command button press. <paramref name="module"/> identifies the consuming plug-in,
		/// <paramref name="commandId"/> is the button identifier and <paramref name="section"/> is the
		/// group the button sits in.
		/// </summary>
		public static void LogCommand(string module, string commandId, string section)
		{
			CommandPayload payload = new CommandPayload();
			payload.module = module;
			payload.commandId = commandId;
			payload.section = section;
			Send(la.Messages.HC(), new Action<StringBuilder>(payload.Write));
		}

		/// <summary>
		/// Records that a floating task window opened. Pairs with one
		/// <see cref="LogWindowClosed(string,string,long)"/>. Also starts a fresh action count.
		/// </summary>
		public static void LogWindowOpened(string module, string windowId)
		{
			WindowPayload payload = new WindowPayload();
			payload.module = module;
			payload.windowId = windowId;
			// Reset before sending, so the count covers only actions since this window opened.
			_actions = 0;
			Send(la.Messages.Hc(), new Action<StringBuilder>(payload.Write));
		}

		/// <summary>
		/// Records how long a floating task window was open and how many actions ran in it.
		/// </summary>
		public static void LogWindowClosed(string module, string windowId, long durationMs)
		{
			WindowTimingPayload payload = new WindowTimingPayload();
			payload.module = module;
			payload.windowId = windowId;
			payload.durationMs = durationMs;
			payload.actions = _actions;
			Send(la.Messages.HD(), new Action<StringBuilder>(payload.Write));
		}

		/// <summary>
		/// Records a measurable operation inside a task window, such as a refresh or tree traversal.
		/// Each call counts toward the window's action count.
		/// </summary>
		public static void LogAction(string module, string actionId, int? elementCount)
		{
			ActionPayload payload = new ActionPayload();
			payload.module = module;
			payload.actionId = actionId;
			payload.elementCount = elementCount;
			// Counted even when telemetry is off, since Send checks the switch only afterwards.
			_actions++;
			Send(la.Messages.Hd(), new Action<StringBuilder>(payload.Write));
		}

		/// <summary>
		/// Records the duration and outcome of one task-window operation.
		/// </summary>
		public static void LogActionResult(string module, string actionId, string outcome, long durationMs, int? elementCount = null, string errorCode = null)
		{
			ActionResultPayload payload = new ActionResultPayload();
			payload.module = module;
			payload.actionId = actionId;
			payload.outcome = outcome;
			payload.durationMs = durationMs;
			payload.elementCount = elementCount;
			payload.errorCode = errorCode;
			Send(la.Messages.HE(), new Action<StringBuilder>(payload.Write));
		}

		/// <summary>
		/// Starts an outcome-tagged task-window operation. The start counts once toward the window's
		/// action count; disposal emits one measured event. Dispose is idempotent.
		/// </summary>
		public static ActionScope BeginAction(string module, string actionId, int? elementCount = null)
		{
			return new ActionScope(module, actionId, elementCount);
		}

		/// <summary>
		/// Records an error code reported by a module.
		/// </summary>
		public static void LogError(string module, string errorCode)
		{
			ErrorPayload payload = new ErrorPayload();
			payload.module = module;
			payload.errorCode = errorCode;
			Send(la.Messages.He(), new Action<StringBuilder>(payload.Write));
		}

		private static void Send(string eventName, Action<StringBuilder> writeFields)
		{
			// The first call loads the state file; when telemetry is off no record is built.
			if (!Preferences.Enabled) { return; }
			try
			{
				StringBuilder builder = new StringBuilder(256);
				builder.Append('{');
				// A fresh GUID per event, unlike Session and InstallId, which repeat.
				AppendString(builder, la.Messages.HF(), Guid.NewGuid().ToString());
				AppendString(builder, la.Messages.Hf(), DateTime.UtcNow.ToString(la.Messages.HG(), CultureInfo.InvariantCulture));
				AppendString(builder, la.Messages.Hg(), Preferences.InstallId);
				AppendString(builder, la.Messages.HH(), Session);
				AppendString(builder, la.Messages.Hh(), eventName);
				// Plug-in's own version rides on every event.
				AppendString(builder, la.Messages.HI(), global::Common.ProductInfo.Version);
				// Events sent before LogStartup carry no Revit year.
				if (!string.IsNullOrEmpty(RevitYear))
				{
					AppendString(builder, la.Messages.Hi(), RevitYear);
				}
				// writeFields may be null, giving an event with only the common fields.
				if (writeFields != null) { writeFields(builder); }
				// Each field appender ends with a comma, so the last one is dropped before closing
				// the object.
				if (builder[builder.Length - 1] == ',') { builder.Length -= 1; }
				builder.Append('}');
				LogQueue.Enqueue(builder.ToString());
			}
			catch { /* telemetry must never fail the exporter */ }
		}

		/// <summary>
		/// Appends one JSON string property and a comma. The value is escaped before use.
		/// </summary>
		private static void AppendString(StringBuilder builder, string name, string value)
		{
			builder.Append('"').Append(name).Append(la.Messages.HJ()).Append(Escape(value)).Append(la.Messages.Hj());
		}

		private static void AppendNumber(StringBuilder builder, string name, long value)
		{
			builder.Append('"').Append(name).Append(la.Messages.HK()).Append(value.ToString(CultureInfo.InvariantCulture)).Append(',');
		}

		/// <summary>
		/// Escapes the two characters that could break the envelope (backslash, quote) and replaces
		/// control characters with spaces.
		/// </summary>
		private static string Escape(string value)
		{
			// Null and empty both give an empty value, so a null field is sent as an empty string.
			if (string.IsNullOrEmpty(value))
			{
				return string.Empty;
			}
			StringBuilder builder = new StringBuilder(value.Length + 8);
			string text = value;
			for (int index = 0; index < text.Length; index++)
			{
				char ch = text[index];
				if (ch == '"' || ch == '\\')
				{
					builder.Append('\\').Append(ch);
				}
				else if (ch == '\n' || ch == '\r' || ch == '\t')
				{
					builder.Append(' ');
				}
				else if (ch < ' ')
				{
					// remaining control characters have no place in a single-line telemetry record
					builder.Append(' ');
				}
				else
				{
					// Everything else, including non-ASCII, passes through unchanged.
					builder.Append(ch);
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Disposable timer for measurable task-window operations.
		/// </summary>
		public sealed class ActionScope : IDisposable
		{
			private readonly string _module;
			private readonly string _actionId;
			private readonly DateTime _started = DateTime.UtcNow;
			/// <summary>
			/// The outcome used when Dispose runs without any Mark call.
			/// </summary>
			private string _outcome = la.Messages.KW();
			private string _errorCode;
			private int? _count;
			private bool _closed;

			internal ActionScope(string module, string actionId, int? count)
			{
				this._module = module;
				this._actionId = actionId;
				this._count = count;
				// The start event counts toward the window's action count; Dispose adds none.
				LogAction(module, actionId, count);
			}

			/// <summary>
			/// Marks the operation as completed without an exception.
			/// </summary>
			public void MarkSucceeded(int? count = null)
			{
				this._outcome = la.Messages.Kw();
				// A null count keeps the count given at the start.
				if (count.HasValue)
				{
					this._count = count;
				}
			}

			/// <summary>
			/// Marks the operation as cancelled by the user.
			/// </summary>
			public void MarkCancelled(int? count = null)
			{
				this._outcome = la.Messages.KX();
				if (count.HasValue)
				{
					this._count = count;
				}
			}

			/// <summary>
			/// Marks the operation as faulted. No exception message is transmitted.
			/// </summary>
			public void MarkFailed(Exception error)
			{
				this._outcome = la.Messages.JE();
				// Only the exception type name is sent, never its message; a null error gets a
				// fixed code.
				this._errorCode = error == null ? la.Messages.Kx() : error.GetType().Name;
			}

			/// <summary>
			/// Ends the operation and emits its latency and outcome.
			/// </summary>
			public void Dispose()
			{
				if (this._closed)
				{
					return;
				}
				// Set before logging so a second Dispose sends nothing more.
				this._closed = true;
				// The fraction is truncated, for example 12.9 ms is sent as 12.
				LogActionResult(this._module, this._actionId, this._outcome, (long)(DateTime.UtcNow - this._started).TotalMilliseconds, this._count, this._errorCode);
			}
		}

		// ------------------------------------------------------------------ settings store

		/// <summary>
		/// Opt-OUT state, read and written as a plain JSON file.
		/// 
		/// The only fields written are installId, enabled and chosen. Enabled defaults to true;
		/// a file that exists but cannot be read turns telemetry off until the user chooses
		/// again. A choice that could not be written is retried later.
		/// </summary>
		private static class Preferences
		{
			private const bool Default = true;
			private static readonly object Gate = new object();

			/// <summary>
			/// Volatile because the getters read these fields without taking Gate.
			/// </summary>
			private static volatile bool _loaded;
			private static volatile bool _enabled;
			private static volatile bool _chosen;
			private static volatile bool _unreadable;
			private static volatile string _installId = string.Empty;

			// File stamp, so the state is re-read when something else writes it.
			private static string _stamp = string.Empty;
			// Set when a choice could not be written. Retried by RefreshIfChanged().
			private static volatile bool _savePending;

			public static bool Enabled { get { EnsureLoaded(); return _enabled; } }
			public static bool Chosen { get { EnsureLoaded(); return _chosen; } }
			public static string InstallId { get { EnsureLoaded(); return _installId; } }

			/// <summary>
			/// True when the state could be read and telemetry is switched off.
			/// </summary>
			public static bool OptedOut { get { EnsureLoaded(); return !_unreadable && !_enabled; } }

			/// <summary>
			/// Records the choice. Returns whether the choice persisted. A choice that could not
			/// be written is kept in memory and retried rather than silently dropped.
			/// </summary>
			public static bool UpdateChoice(bool enabled)
			{
				// Loading before the choice is set keeps a later first load from overwriting it
				// with the file's values.
				EnsureLoaded();

				lock (Gate)
				{
					_enabled = enabled;
					_chosen = true;
					// A choice supersedes an unreadable file.
					_unreadable = false;

					// An unreadable or absent file can leave no id, so one is made before writing.
					if (string.IsNullOrEmpty(_installId))
					{
						_installId = Guid.NewGuid().ToString();
					}

					bool ok = Save(preferUserChoice: true);
					// A failed write is remembered so RefreshIfChanged retries it before
					// re-reading the file.
					_savePending = !ok;
					return ok;
				}
			}

			public static string Path
			{
				get { return global::AlraDex.Core.ProfileFolder.PathOf(la.Messages.hE()); }
			}

			private static void EnsureLoaded()
			{
				if (_loaded)
				{
					return;
				}
				lock (Gate)
				{
					if (_loaded)
					{
						return;
					}
					Load(creatingDefault: true);
					// Set only after Load finishes, so a thread passing the unlocked check never
					// sees partial state.
					_loaded = true;
				}
			}

			/// <summary>
			/// Re-reads the state file when something else wrote it meanwhile, or completes a save
			/// that was deferred earlier.
			/// </summary>
			public static bool RefreshIfChanged()
			{
				EnsureLoaded();
				lock (Gate)
				{
					// If this retry fails too, the flag stays set and the next call tries again.
					if (_savePending)
					{
						// Unwritten change. Must retry before re-reading - re-reading would revert
						// _enabled to what is still on disk.
						_savePending = !Save(preferUserChoice: true);
						return _enabled;
					}
					// An unreadable file is re-read on every call until it parses or the user
					// chooses.
					if (_unreadable || Stamp() != _stamp)
					{
						Load(creatingDefault: false);
					}
					return _enabled;
				}
			}

			private static string Stamp()
			{
				try
				{
					FileInfo info = new FileInfo(Path);
					if (!info.Exists) { return string.Empty; }
					// The stamp is the write time in ticks, a separator and the file length. A
					// missing file or any error gives an empty stamp.
					return info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + la.Messages.El() + info.Length.ToString(CultureInfo.InvariantCulture);
				}
				catch { return string.Empty; }
			}

			private static void Load(bool creatingDefault)
			{
				string path = Path;
				string content = null;
				bool exists = false;
				bool failed = false;
				// Up to three read attempts, with only an IOException (such as a sharing lock)
				// waited out for 50 ms and retried; any other exception fails at once. Load runs
				// under Gate, so this can hold the lock for about 150 ms.
				for (int attempt = 0; attempt < 3; attempt++)
				{
					try
					{
						exists = File.Exists(path);
						if (exists)
						{
							content = File.ReadAllText(path);
						}
						failed = false;
					}
					catch (IOException)
					{
						failed = true;
						Thread.Sleep(50);
						continue;
					}
					catch
					{
						failed = true;
					}
					break;
				}

				if (!failed && !exists)
				{
					// Genuinely absent. At load time the default is written; on a refresh the
					// in-memory state is kept.
					if (!creatingDefault)
					{
						return;
					}
					_enabled = Default;
					_chosen = false;
					_unreadable = false;
					if (string.IsNullOrEmpty(_installId))
					{
						_installId = Guid.NewGuid().ToString();
					}
					// The result is ignored; on failure _stamp stays empty and the absent file is
					// simply not written yet.
					Save(preferUserChoice: false);
					return;
				}

				// Present but unreadable, temporarily or by any other means - NEVER fall back to
				// the default. A locked or corrupt file would otherwise restart telemetry on
				// timing alone even though the user had opted out.
				string id = failed ? string.Empty : ReadValue(content, la.Messages.KY());
				// A missing or malformed install id counts as unreadable; the previous _installId
				// and _chosen are kept in memory.
				if (failed || !Guid.TryParse(id, out var _))
				{
					_unreadable = true;
					_enabled = false;
					return;
				}

				_unreadable = false;
				_installId = id;
				// Only the exact marker string counts as chosen; an absent key or any other value
				// means no choice.
				_chosen = ReadValue(content, la.Messages.Ky()) == la.Messages.eF();
				// Without an explicit choice the stored enabled value is ignored and the default
				// applies.
				_enabled = _chosen ? ReadValue(content, la.Messages.gO()) == la.Messages.eF() : Default;
				_stamp = Stamp();
			}

			/// <summary>
			/// Writes the state file through a temporary file. Without <paramref name="preferUserChoice"/>
			/// an existing file is left as it is.
			/// </summary>
			private static bool Save(bool preferUserChoice)
			{
				string tempPath = null;

				try
				{
					string path = Path;
					string directory = System.IO.Path.GetDirectoryName(path);
					if (!string.IsNullOrEmpty(directory))
					{
						Directory.CreateDirectory(directory);
					}

					// Each save gets its own temp name from the first eight characters of a new
					// GUID, so two writers never share a temp file.
					tempPath = path + la.Messages.g() + Guid.NewGuid().ToString(la.Messages.CP())
						.Substring(0, 8) + la.Messages.Cp();

					File.WriteAllText(tempPath,
						la.Messages.KZ() + _installId + la.Messages.Kz() + (_enabled ? la.Messages.eF() : la.Messages.eI())
						+ la.Messages.kA() + (_chosen ? la.Messages.eF() : la.Messages.eI()) + la.Messages.ka());

					if (File.Exists(path))
					{
						// A default write never overwrites a file that appeared after Load
						// checked; the temp file is removed in finally.
						if (!preferUserChoice)
						{
							return false;
						}
						// No backup is kept, and metadata errors are ignored during the swap.
						File.Replace(tempPath, path, null, true);
					}
					else
					{
						// Move fails if another process created the file in between; the catch
						// then reports the save as not done.
						File.Move(tempPath, path);
					}
					// Clearing tempPath stops the finally block from deleting a file that is now
					// in place.
					tempPath = null;
					// Record the stamp of our own write so RefreshIfChanged does not treat it as
					// an outside change.
					_stamp = Stamp();
					return true;
				}
				catch
				{
					return false;
				}
				finally
				{
					if (tempPath != null)
					{
						try { if (File.Exists(tempPath)) { File.Delete(tempPath); } } catch { }
					}
				}
			}

			/// <summary>Reads the value of one key from the flat JSON state file.</summary>
			private static string ReadValue(string fileText, string key)
			{
				if (string.IsNullOrEmpty(fileText))
				{
					return string.Empty;
				}
				// The key is matched with the delimiter on both sides, so a key that is only the
				// end of a longer key does not match.
				string token = la.Messages.ij() + key + la.Messages.ij();
				int at = fileText.IndexOf(token, StringComparison.Ordinal);
				if (at < 0)
				{
					return string.Empty;
				}
				int colon = fileText.IndexOf(':', at + token.Length);
				if (colon < 0)
				{
					return string.Empty;
				}
				int start = colon + 1;
				while (start < fileText.Length && char.IsWhiteSpace(fileText[start])) { start++; }
				if (start >= fileText.Length)
				{
					return string.Empty;
				}
				// A quoted value ends at the next quote character.
				if (fileText[start] == '"')
				{
					int e = fileText.IndexOf('"', start + 1);
					return e < 0 ? string.Empty : fileText.Substring(start + 1, e - start - 1);
				}
				int end = start;
				// An unquoted value runs to the next comma or closing brace and is trimmed; for ":
				// 42 }" the result is "42".
				while (end < fileText.Length && fileText[end] != ',' && fileText[end] != '}') { end++; }
				return fileText.Substring(start, end - start).Trim();
			}
		}

		/// <summary>
		/// Fields for the startup event: OS version and Revit build.
		/// </summary>
		private sealed class BuildInfoPayload
		{
			public string revitBuild;
			internal void Write(StringBuilder builder)
			{
				AppendString(builder, la.Messages.kB(), Environment.OSVersion.VersionString);
				AppendString(builder, la.Messages.kb(), revitBuild);
			}
		}

		/// <summary>Fields for a command event.</summary>
		private sealed class CommandPayload
		{
			public string module;
			public string commandId;
			public string section;
			internal void Write(StringBuilder builder)
			{
				AppendString(builder, la.Messages.kC(), module);
				AppendString(builder, la.Messages.kc(), commandId);
				AppendString(builder, la.Messages.kD(), section);
			}
		}

		/// <summary>Fields for a window-opened event.</summary>
		private sealed class WindowPayload
		{
			public string module;
			public string windowId;
			internal void Write(StringBuilder builder)
			{
				AppendString(builder, la.Messages.kC(), module);
				AppendString(builder, la.Messages.kd(), windowId);
			}
		}

		/// <summary>Fields for a window-duration event.</summary>
		private sealed class WindowTimingPayload
		{
			public string module;
			public string windowId;
			public long durationMs;
			public int actions;
			internal void Write(StringBuilder builder)
			{
				AppendString(builder, la.Messages.kC(), module);
				AppendString(builder, la.Messages.kd(), windowId);
				AppendNumber(builder, la.Messages.kE(), durationMs);
				AppendNumber(builder, la.Messages.ke(), (long)actions);
			}
		}

		/// <summary>Fields for a window-action event.</summary>
		private sealed class ActionPayload
		{
			public string module;
			public string actionId;
			public int? elementCount;
			internal void Write(StringBuilder builder)
			{
				AppendString(builder, la.Messages.kC(), module);
				AppendString(builder, la.Messages.kF(), actionId);
				// The count is left out entirely when absent rather than sent as zero.
				if (elementCount.HasValue)
				{
					AppendNumber(builder, la.Messages.kf(), (long)elementCount.Value);
				}
			}
		}

		/// <summary>Fields for a window-action result event.</summary>
		private sealed class ActionResultPayload
		{
			public string module;
			public string actionId;
			public string outcome;
			public long durationMs;
			public int? elementCount;
			public string errorCode;
			internal void Write(StringBuilder builder)
			{
				AppendString(builder, la.Messages.kC(), module);
				AppendString(builder, la.Messages.kF(), actionId);
				AppendString(builder, la.Messages.kG(), outcome);
				AppendNumber(builder, la.Messages.kE(), durationMs);
				if (elementCount.HasValue)
				{
					AppendNumber(builder, la.Messages.kf(), (long)elementCount.Value);
				}
				// Successful results carry no error code field.
				if (!string.IsNullOrEmpty(errorCode))
				{
					AppendString(builder, la.Messages.kg(), errorCode);
				}
			}
		}

		/// <summary>Fields for an error event.</summary>
		private sealed class ErrorPayload
		{
			public string module;
			public string errorCode;
			internal void Write(StringBuilder builder)
			{
				AppendString(builder, la.Messages.kC(), module);
				AppendString(builder, la.Messages.kg(), errorCode);
			}
		}
	}
}
