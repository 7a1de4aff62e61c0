/*
 * Wraps one clash result as a table row, with read-only display text taken from the underlying
 * item and editable review state (state, comment, assignee) seeded from a stored record. Edits
 * through the State, Comment and Assignee setters or the Apply methods stamp a UTC change time and
 * may update the author. They also raise property notifications and fire Edited, so the owner can
 * persist the row through ToRecord. Presence of each element is pushed in separately through
 * SetPresence and drives the gone flags and the button caption. The search text joins a cached
 * part built from item fields with the live comment and assignee.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using AlraDex.ClashManager.Models;
using ClashItem = ClashReporting.ClashResult;
using ClashState = ClashReporting.ClashState;
using ClashStateRecord = ClashReporting.ReviewItem;
using Presence = ClashReporting.LinkStatus;

namespace AlraDex.ClashManager.ViewModels
{
    /// <summary>
    /// Одна коллизия под привязку к таблице: исходные данные и рабочее состояние — по отдельности.
    /// </summary>
    public class ClashItemViewModel : INotifyPropertyChanged
    {
        private readonly ClashItem _item;

        public override string ToString() => Name ?? string.Empty;

        /// <summary>
        /// With a null record, the state keeps its enum default, comment and assignee stay empty,
        /// and Author and Changed stay null.
        /// </summary>
        public ClashItemViewModel(ClashItem item, ClashStateRecord record)
        {
            _item = item;
            if (record != null)
            {
                // Backing fields are written directly, so construction never raises
                // PropertyChanged or Edited. Unknown or empty state text becomes Active through
                // ParseState.
                _state = ParseState(record.state);
                _comment = record.comment ?? string.Empty;
                _assignee = record.assignee ?? string.Empty;
                Author = record.author;
                Changed = record.changed;
            }
        }

        /// <summary>Состояние, комментарий или ответственный изменились — надо сохранить.</summary>
        public event Action<ClashItemViewModel> Edited;

        public ClashItem Item => _item;
        public int Order { get; set; }
        public string Key => _item.Key;
        public string TestName => string.IsNullOrEmpty(_item.TestName) ? "Без проверки" : _item.TestName;
        public string GroupLabel => _item.HasGroup ? _item.GroupName : "Вне групп";
        public string Name => string.IsNullOrEmpty(_item.Name) ? "Коллизия" : _item.Name;
        public string SourceStatus => SourceStatusText(_item.SourceStatus);

        /// <summary>
        /// The sign is dropped and the value is rounded to whole millimetres, so -12.4 shows as "12
        /// мм". A missing distance gives an empty cell.
        /// </summary>
        public string DistanceText =>
            _item.DistanceMm.HasValue
                ? Math.Abs(_item.DistanceMm.Value).ToString("0", CultureInfo.CurrentCulture) + " мм"
                : string.Empty;

        public string PlaceText
        {
            get
            {
                // The second participant's layer is used only when the first one's is null; an
                // empty first layer is not replaced.
                var level = _item.FirstParticipant.Layer ?? _item.SecondParticipant.Layer;
                var grid = _item.GridLocation;
                // With level "L2" and grid "A-3" the result is "L2 · A-3". When only one of them
                // is set, that one is returned alone.
                if (!string.IsNullOrEmpty(grid) && !string.IsNullOrEmpty(level))
                    return level + " · " + grid;
                return grid ?? level ?? string.Empty;
            }
        }

        public string AText => _item.FirstParticipant.Display;
        public string BText => _item.SecondParticipant.Display;
        /// <summary>
        /// Locating needs an element id on either side or a clash point.
        /// </summary>
        public bool CanLocate => _item.FirstParticipant.ElementId.HasValue || _item.SecondParticipant.ElementId.HasValue || _item.HasPoint;

        // Присутствие элементов. «Нет данных» (Unknown) не пишем в таблицу: пустое место
        // надёжнее, чем курсивная заглушка, которая каждый раз выглядит как ошибка.

        private Presence _presenceA, _presenceB;
        private string _linkA, _linkB;

        /// <summary>Состояние элемента по этой стороне. true — первый, false — второй.</summary>
        public Presence PresenceOf(bool first) => first ? _presenceA : _presenceB;
        /// <summary>Где именно его нет — имя файла связи, если он в ней или не загружен.</summary>
        public string LinkOf(bool first) => first ? _linkA : _linkB;

        /// <summary>
        /// True only for Deleted, GoneFromLink and DeletedOrClosed.
        /// </summary>
        public bool IsGone(bool first) => Gone(PresenceOf(first));

        /// <summary>Нет → поверх коллизии вешается кнопка «Удалить из KOB». Возвращает true, если что-то изменилось.</summary>
        public bool SetPresence(bool first, Presence presence, string link)
        {
            if (first)
            {
                // Returns false without any notification when both presence and link are
                // unchanged, so callers can tell whether anything actually changed.
                if (_presenceA == presence && _linkA == link) return false;
                _presenceA = presence;
                _linkA = link;
            }
            else
            {
                if (_presenceB == presence && _linkB == link) return false;
                _presenceB = presence;
                _linkB = link;
            }
            // Only properties derived from presence are notified, and only the gone flag of the
            // side that changed.
            OnChanged(nameof(HasGone));
            OnChanged(nameof(GoneText));
            OnChanged(first ? nameof(GoneA) : nameof(GoneB));
            return true;
        }

        public bool GoneA => IsGone(true);
        public bool GoneB => IsGone(false);
        public bool HasGone => Gone(_presenceA) || Gone(_presenceB);

        /// <summary>Подпись к кнопке — куда нажали: «первого/второго».</summary>
        public string GoneText
        {
            get
            {
                var a = Gone(_presenceA);
                var b = Gone(_presenceB);
                if (!a && !b) return string.Empty;
                // One combined sentence is used only when both sides are gone for the same reason
                // and in the same link. Otherwise each gone side gets its own clause, joined by a
                // comma, and the second clause is lower-cased when it follows the first.
                if (a && b && _presenceA == _presenceB && _linkA == _linkB)
                    return "Обоих элементов нет " + Where(_presenceA, _linkA, true);
                var parts = new List<string>();
                if (a) parts.Add("Первого элемента нет " + Where(_presenceA, _linkA, false));
                if (b) parts.Add((a ? "второго" : "Второго") + " элемента нет " + Where(_presenceB, _linkB, false));
                return string.Join(", ", parts);
            }
        }

        // Удалить из накопителя можно только по точному признаку. Если элемента нет в модели,
        // но он есть в связи (остался или лежит в закрытом рабочем наборе) — удалять нельзя:
        // у этого KOB остался элемент, и в накопитель его возвращать нечем.

        /// <summary>Элемента нет совсем: удалён, или его связь выгружена, а элемент был закрыт.</summary>
        private static bool Gone(Presence presence)
        {
            // Unknown and every other presence value count as present, so they never show the
            // removal button.
            return presence == Presence.Deleted
                || presence == Presence.GoneFromLink
                || presence == Presence.DeletedOrClosed;
        }

        /// <summary>После слова «нет»: «в модели» или «в модели или он в закрытом рабочем наборе».</summary>
        private static string Where(Presence presence, string link, bool both)
        {
            // The link name appears only for GoneFromLink with a non-empty link. Without a link
            // name it falls through to the plain model wording. The both flag switches the
            // closed-work-set wording to plural.
            if (presence == Presence.GoneFromLink && !string.IsNullOrEmpty(link)) return "в связи «" + link + "»";
            if (presence == Presence.DeletedOrClosed) return both
                ? "в модели или они в закрытых рабочих наборах"
                : "в модели или он в закрытом рабочем наборе";
            return "в модели";
        }

        // Рабочее состояние

        private ClashState _state;
        private string _comment = string.Empty;
        private string _assignee = string.Empty;

        public string Author { get; private set; }
        public string Changed { get; private set; }

        /// <summary>ISO с Z (UTC) → локальное время · автор.</summary>
        public string ChangedText
        {
            get
            {
                if (string.IsNullOrEmpty(Changed)) return string.Empty;
                // Parses with the invariant culture and treats a time without an offset as UTC.
                // Unparseable text gives an empty cell rather than an exception.
                if (!DateTime.TryParse(Changed, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time))
                    return string.Empty;
                // Shows local time with a two-digit year, followed by the author after a dot
                // separator when an author is known.
                return time.ToLocalTime().ToString("dd.MM.yy HH:mm", CultureInfo.CurrentCulture)
                    + (string.IsNullOrEmpty(Author) ? string.Empty : " · " + Author);
            }
        }

        public ClashState State
        {
            get => _state;
            // Set raises PropertyChanged for this property. Touch then stamps the time, keeps the
            // current Author and fires Edited. Assigning the same value does nothing.
            set { if (Set(ref _state, value)) Touch(); }
        }

        public string Comment
        {
            get => _comment;
            // Null is normalised to empty before comparing, so switching between null and "" never
            // counts as an edit.
            set { if (Set(ref _comment, value ?? string.Empty)) Touch(); }
        }

        public string Assignee
        {
            get => _assignee;
            set { if (Set(ref _assignee, value ?? string.Empty)) Touch(); }
        }

        /// <summary>Изменение одной ячейки: запомнить автора и время.</summary>
        public void ApplyState(ClashState state, string author)
        {
            // Bypasses Set so the author can be passed on. Re-applying the same state is a no-op,
            // which leaves the existing author and time untouched.
            if (_state == state) return;
            _state = state;
            OnChanged(nameof(State));
            Touch(author);
        }

        public void ApplyAssignee(string assignee, string author)
        {
            assignee = assignee ?? string.Empty;
            // Null is normalised to empty first, as in the Assignee setter.
            if (_assignee == assignee) return;
            _assignee = assignee;
            OnChanged(nameof(Assignee));
            Touch(author);
        }

        private void Touch(string author = null)
        {
            // An empty author keeps the previous Author. Changed is set before Edited fires, so a
            // handler calling ToRecord sees the new stamp.
            if (!string.IsNullOrEmpty(author)) Author = author;
            Changed = ClashStateStoreStamp();
            OnChanged(nameof(ChangedText));
            Edited?.Invoke(this);
        }

        /// <summary>Тот же формат, как его пишет ClashStateStore: запись можно грузить без пересохранения.</summary>
        private static string ClashStateStoreStamp()
        {
            // Seconds precision with a literal Z, which ChangedText reads back as UTC.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Имя автора появилось позже — можно дописать без отметки «изменено».</summary>
        public void SetAuthor(string author)
        {
            // Neither Changed nor Edited is touched; only the displayed change text is refreshed.
            Author = author;
            OnChanged(nameof(ChangedText));
        }

        public ClashStateRecord ToRecord()
        {
            // State is written as its enum name, which ParseState reads back case-insensitively.
            // Test and name come from the raw item, not from the display fallbacks.
            return new ClashStateRecord
            {
                key = Key,
                state = _state.ToString(),
                comment = _comment,
                assignee = _assignee,
                author = Author,
                changed = Changed,
                test = _item.TestName,
                name = _item.Name
            };
        }

        private string _blob;

        public string SearchBlob
        {
            get
            {
                // Item fields are joined once and cached; null fields join as empty strings.
                // Element ids use the invariant culture so searching for an id matches regardless
                // of locale.
                if (_blob == null)
                    _blob = string.Join(" ",
                        _item.Name,
                        _item.TestName,
                        _item.GridLocation,
                        _item.FirstParticipant.Name,
                        _item.FirstParticipant.SourceFile,
                        _item.FirstParticipant.Layer,
                        _item.SecondParticipant.Name,
                        _item.SecondParticipant.SourceFile,
                        _item.SecondParticipant.Layer,
                        _item.FirstParticipant.ElementId?.ToString(CultureInfo.InvariantCulture),
                        _item.SecondParticipant.ElementId?.ToString(CultureInfo.InvariantCulture));
                // Комментарии меняются постоянно — им свой блоб, иначе пересборка на каждую букву.
                return _blob + " " + _comment + " " + _assignee;
            }
        }

        /// <summary>
        /// Active and any value not listed show as "Активная".
        /// </summary>
        public static string StateText(ClashState state)
        {
            switch (state)
            {
                case ClashState.InWork:
                    return "В работе";
                case ClashState.Fixed:
                    return "Исправлена";
                case ClashState.NotClash:
                    return "Не коллизия";
                default:
                    return "Активная";
            }
        }

        public static ClashState ParseState(string value)
        {
            // Matching ignores case. Null, empty or unknown text falls back to Active.
            return Enum.TryParse(value, true, out ClashState state) ? state : ClashState.Active;
        }

        public static string SourceStatusText(string raw)
        {
            // Matching trims and lower-cases the text. An unknown value is returned as the
            // original untrimmed text, and null becomes empty.
            switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "new": return "новая";
                case "active": return "активная";
                case "reviewed": return "просмотрена";
                case "approved": return "подтверждена";
                case "resolved": return "устранена";
                default: return raw ?? string.Empty;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The notification uses the calling property's name. The return value tells setters
        /// whether to call Touch.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
