/*
 * Holds the clash manager's per-user settings and round-trips them as XML in a profile file. Load
 * deserializes and normalizes the stored values, and falls back to defaults on any failure. Save
 * writes the whole object back and ignores errors. The database fields convert to and from
 * DbSettings, with the password kept only in protected form behind TelretiaPassword. A settings
 * dialog edits a Draft copy, and CopyEditableFrom then takes over only the dialog-editable fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using Strings;

using ClashReporting;
using AlraDex.Core;
using App.Security;

namespace AlraDex.ClashManager.Models
{
	// Persistence mezi relacemi.
	public partial class ClashManagerSettings
	{
		public bool HideOthers = true;
		public double BoxMarginMm = 500.0;
		public string UserName = Environment.UserName;
		public string LastReportPath = string.Empty;
		public string SharedFolder = string.Empty;
		// Telretia a chráněné heslo: heslo uložené v otevřeném textu nikdy do XML nesahá.
		public string TelretiaHost = StringTable.GetString519();
		public int TelretiaPort = 3307;
		public string TelretiaUser = StringTable.GetString520();
		public string TelretiaDatabase = StringTable.GetString516();
		public string TelretiaPasswordProtected = string.Empty;
		public bool UseTelretia;
		public int LoadLimit = 20000;
		public List<global::ClashReporting.ClashFilter> Presets = new List<global::ClashReporting.ClashFilter>();
		public global::ClashReporting.ReportColumn Grouping;
		public global::ClashReporting.SortField Sort;

		/// <summary>
		/// Nothing is cached here: every get unprotects TelretiaPasswordProtected anew, and every
		/// set replaces it, turning null into an empty string before protecting.
		/// </summary>
		[XmlIgnore]
		public string TelretiaPassword
		{
			get { return DpapiProtector.Unprotect(TelretiaPasswordProtected); }
			set { TelretiaPasswordProtected = DpapiProtector.Protect(value ?? string.Empty); }
		}

		public AlraDex.Core.Db.DbSettings ToDbSettings()
		{
			return new AlraDex.Core.Db.DbSettings
			{
				Host = TelretiaHost,
				Port = TelretiaPort,
				User = TelretiaUser,
				Password = TelretiaPassword,
				Database = TelretiaDatabase,
			};
        }

        /// <summary>
        /// A null argument leaves every field unchanged. The password goes through the property, so
        /// it ends up stored in protected form.
        /// </summary>
        public void FromDbSettings(AlraDex.Core.Db.DbSettings db)
        {
            if (db == null)
            {
                return;
            }

            TelretiaHost = db.Host;
            TelretiaPort = db.Port;
            TelretiaUser = db.User;
            TelretiaDatabase = db.Database;
            TelretiaPassword = db.Password;
        }

        // Mělká kopie, která slouží jako návrh hodnot pro dialog nastavení.
        public ClashManagerSettings Draft()
        {
            // The Presets list is shared with the original, so adding or removing presets on the
            // draft also changes this instance.
            return (ClashManagerSettings)MemberwiseClone();
        }

        // Použije jen hodnoty, které dialog nastavení může upravit.
        public void CopyEditableFrom(ClashManagerSettings draft)
        {
            // A null draft or this same instance returns with no change. Presets, LastReportPath,
            // UseTelretia, Grouping and Sort are never copied here.
            if (draft == null || ReferenceEquals(draft, this))
            {
                return;
            }

            HideOthers = draft.HideOthers;
            BoxMarginMm = draft.BoxMarginMm;
            UserName = draft.UserName;
            SharedFolder = draft.SharedFolder;
            TelretiaHost = draft.TelretiaHost;
            TelretiaPort = draft.TelretiaPort;
            TelretiaUser = draft.TelretiaUser;
            // Copies the already protected text directly, with no unprotect and re-protect step.
            TelretiaPasswordProtected = draft.TelretiaPasswordProtected;
            TelretiaDatabase = draft.TelretiaDatabase;
            LoadLimit = draft.LoadLimit;
        }

        /// <summary>
        /// Returns a fresh default instance when the file is missing, cannot be read, or does not
        /// deserialize to this type; the empty catch swallows every exception.
        /// </summary>
        public static ClashManagerSettings Load()
		{
			try
			{
				var path = SettingsPath;
				if (File.Exists(path))
				{
                    using (var stream = File.OpenRead(path))
                    {
                        if (Serializer.Deserialize(stream) is ClashManagerSettings settings)
                        {
                            // A blank stored UserName falls back to the current user name, and a
                            // LoadLimit of zero or less resets, e.g. -5 becomes 20000.
                            if (string.IsNullOrWhiteSpace(settings.UserName))
                            {
                                settings.UserName = Environment.UserName;
                            }
                            if (settings.LoadLimit <= 0)
                            {
                                settings.LoadLimit = 20000;
                            }

                            // A null Presets list becomes an empty one, and presets that are null
                            // or have a blank Name are dropped, so callers can rely on named
                            // entries.
                            settings.Presets = settings.Presets ?? new List<global::ClashReporting.ClashFilter>();
                            settings.Presets.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.Name));
                            return settings;
                        }
                    }
                }
            }
			catch
			{
			}

			return new ClashManagerSettings();
		}

		/// <summary>
		/// Any exception is swallowed, so the caller gets no sign when the write fails.
		/// </summary>
		public void Save()
		{
			try
			{
				using (var stream = File.Create(SettingsPath))
				{
					Serializer.Serialize(stream, this);
				}
			}
			catch
			{
			}
		}

		/// <summary>The settings file in the user's profile folder.</summary>
		public static string SettingsPath => ProfileFolder.PathOf("clash-manager-settings.xml");

		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ClashManagerSettings));
    }
}
