using System;
using System.Xml.Serialization;
using App.Security;

namespace AlraDex.Core.Licensing
{
    /// <summary>
    /// Stav přihlášení k účtu — co si plugin pamatuje mezi spuštěními
    /// a s čím pracuje UI. Jak ho uložit, řeší <see cref="AccountStore"/>.
    /// </summary>
    public class AccountState
    {
        /// <summary>
        /// Přihlašovací jméno účtu; prázdné, dokud není známé.
        /// </summary>
        public string Login { get; set; } = string.Empty;

        /// <summary>
        /// Token relace v chráněné podobě — v souboru je jen zašifrovaný text.
        /// </summary>
        public string SessionProtected { get; set; } = string.Empty;

        // Token relace v čitelné podobě: při čtení se rozšifruje,
        // při zápisu zašifruje do SessionProtected.
        [XmlIgnore]
        public string SessionId
        {
            // Each read decrypts afresh; only SessionProtected is written to the XML, so the
            // readable token never reaches the file.
            get { return DpapiProtector.Unprotect(SessionProtected); }
            // A null token is stored as the protected form of an empty string.
            set { SessionProtected = DpapiProtector.Protect(value ?? string.Empty); }
        }

        /// <summary>
        /// Ověřený stav předplatného.
        /// </summary>
        public SubscriptionState State { get; set; }

        /// <summary>
        /// Název služby předplatného.
        /// </summary>
        public string ServiceName { get; set; } = string.Empty;

        /// <summary>Konec předplaceného období.</summary>
        public string PaidUntil { get; set; } = string.Empty;

        /// <summary>
        /// Kdy proběhla poslední kontrola.
        /// </summary>
        public DateTime CheckedAtUtc { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Nejvyšší čas, který plugin zatím viděl.
        /// </summary>
        public DateTime MaxSeenUtc { get; set; } = DateTime.MinValue;

        /// <summary>Posune <see cref="MaxSeenUtc"/>, je-li <paramref name="nowUtc"/> novější.</summary>
        public void SeeClock(DateTime nowUtc)
        {
            // The value only moves forward, so setting the clock back never lowers the stored
            // maximum.
            if (nowUtc > MaxSeenUtc)
            {
                MaxSeenUtc = nowUtc;
            }
        }

        /// <summary>Počet obsazených míst.</summary>
        public int SeatsUsed { get; set; }

        /// <summary>Nejvyšší povolený počet míst.</summary>
        public int SeatsLimit { get; set; }

        /// <summary>
        /// Identifikátor počítače v čitelné podobě; ukládá se chráněně do <see cref="MachineIdProtected"/>.
        /// </summary>
        [XmlIgnore]
        public string MachineId
        {
            get { return DpapiProtector.Unprotect(MachineIdProtected); }
            set { MachineIdProtected = DpapiProtector.Protect(value ?? string.Empty); }
        }
        public string MachineIdProtected { get; set; } = string.Empty;

        public bool SeatBound { get; set; }

        /// <summary>Konec předplaceného období — jen datová část "YYYY-MM-DD".</summary>
        [XmlIgnore]
        public string PaidUntilDate
        {
            get
            {
                string d = PaidUntil ?? string.Empty;
                // Keeps the first 10 characters, the length of "YYYY-MM-DD". A value with a time
                // part is cut down to the date, and a shorter value is returned whole.
                return d.Length < 10 ? d : d.Substring(0, 10);
            }
        }

        /// <summary>
        /// Přihlášená relace existuje.
        /// </summary>
        [XmlIgnore]
        public bool IsSignedIn
        {
            get { return !string.IsNullOrEmpty(SessionId); }
        }

        /// <summary>
        /// Kolik celých dní uplynulo od poslední kontroly. <see cref="int.MaxValue"/>,
        /// když kontrola neproběhla nebo hodiny skočily o víc než den zpět.
        /// </summary>
        public int DaysSinceCheck(DateTime nowUtc)
        {
            // DateTime.MinValue marks a check that never happened.
            if (CheckedAtUtc <= DateTime.MinValue) return int.MaxValue;
            DateTime basis = MaxSeenUtc > CheckedAtUtc ? MaxSeenUtc : CheckedAtUtc;
            // A backward jump of up to one day against the later of the check time and MaxSeenUtc
            // is tolerated. Example: checked on day 10, MaxSeenUtc on day 20, now on day 5 gives
            // int.MaxValue.
            if (nowUtc < basis.AddDays(-1d)) return int.MaxValue; // hodiny skočily zpět
            // Counting to the later of now and MaxSeenUtc stops a small clock rollback from
            // shortening the count. Example: checked on day 10, MaxSeenUtc on day 20, now on day
            // 19.5 gives 10 days, not 9.5.
            double d = ((nowUtc > MaxSeenUtc ? nowUtc : MaxSeenUtc) - CheckedAtUtc).TotalDays;
            // Truncates toward zero, so 1.9 days gives 1. A span that is not positive gives 0.
            return d > 0 ? (int)d : 0;
        }

        /// <summary>
        /// Popis pro panel — prázdný, když od kontroly neuplynul aspoň den.
        /// </summary>
        public string CheckedAgoText(DateTime nowUtc)
        {
            int d = DaysSinceCheck(nowUtc);
            // Leaves out int.MaxValue, so a missing check or a clock jump shows nothing instead of
            // a huge number.
            return d >= 1 && d != int.MaxValue
                ? la.Messages.iD() + d + la.Messages.id()
                : string.Empty;
        }
    }
}
