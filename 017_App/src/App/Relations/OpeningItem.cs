/*
 * Wraps one Revit opening FamilyInstance as a list row. The constructor reads name, status, route
 * ends, keys and comment once, and builds a detail string from size, offset and route. Together
 * and Deviation are set afterwards. Either one makes HasRemark true. With a status whose canonical
 * form matches a fixed value, the item also counts as approved with remark. That state changes
 * StatusKey, StatusLabel, Order, Tip, the badge and ToString. IsChecked raises PropertyChanged and
 * Toggled only on an actual change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using App.Model;
using Autodesk.Revit.DB;
using Strings;

namespace App.Relations {
    public class OpeningItem : INotifyPropertyChanged {
        public const string ApprovedRemarkLabel = "Согласовано, есть замечания";

        private bool _isChecked;

        /// <summary>
        /// Defaults to empty, not null, because HasRemark and Remark read its Length.
        /// </summary>
        public string Deviation { get; set; } = string.Empty;

        /// <summary>
        /// From and To are read before BuildDetail because the detail text includes them.
        /// </summary>
        public OpeningItem(FamilyInstance instance, bool isChecked) {
            Id = instance.Id;
            Name = SleeveMatcher.GetDisplayName(instance);
            Status = NameMatcher.TrimValue(SleeveMatcher.GetText(instance, StringTable.GetString12()));
            From = NameMatcher.TrimSafe(SleeveMatcher.GetText(instance, StringTable.GetString13()));
            To = NameMatcher.TrimSafe(SleeveMatcher.GetText(instance, StringTable.GetString14()));
            Detail = BuildDetail(instance, From, To);
            // The packed key text is split with duplicates removed.
            Keys = PackedValues.SplitDistinct(SleeveMatcher.GetText(instance, StringTable.GetString15()));
            Comment = (SleeveMatcher.GetText(instance, StringTable.GetString16()) ?? string.Empty).Trim();
            _isChecked = isChecked;
        }

        public string Comment { get; }

        public bool HasComment => Comment.Length > 0;

        public bool ByCube { get; set; }

        public string CommentLine => StringTable.GetString17() + Comment;

        public List<string> Keys { get; }

        public ElementId Id { get; }

        public string Name { get; }

        public string Status { get; }

        public string From { get; }

        public string To { get; }

        public string Detail { get; }

        /// <summary>
        /// HasRemark is passed in, so the same status can map to a different key or order when a
        /// remark exists.
        /// </summary>
        public string StatusKey => NameMatcher.CanonicalFormWithFallback(Status, HasRemark);

        /// <summary>
        /// Approved-with-remark items get a fixed label. Other items show their status, or a
        /// fallback text when the status is empty.
        /// </summary>
        public string StatusLabel {
            get {
                if (!ApprovedWithRemark) {
                    if (Status.Length != 0) {
                        return Status;
                    }
                    return StringTable.GetString18();
                }
                return StringTable.GetString19();
            }
        }

        public int Order => NameMatcher.ToCodeNumberWithOption(Status, HasRemark);

        public string Tip => Name + StringTable.GetString20() + StatusLabel + (ApprovedWithRemark ? StringTable.GetString21() + Remark : string.Empty);

        public bool ApprovedWithRemark => HasRemark && NameMatcher.CanonicalForm(Status) == StringTable.GetString22();

        public bool HasRemark => Together > 0 || Deviation.Length > 0;

        /// <summary>
        /// Joins the count part and Deviation; the result is empty when neither exists. Example:
        /// Together 2 and Deviation "d" give both parts joined by the separator.
        /// </summary>
        public string Remark {
            get {
                List<string> parts = new List<string>();
                if (Together > 0) {
                    parts.Add(StringTable.GetString23() + Together.ToString());
                }
                if (Deviation.Length > 0) {
                    parts.Add(Deviation);
                }
                return string.Join(StringTable.GetString24(), parts);
            }
        }

        /// <summary>
        /// When the remark line is shown, the Together count is already in Remark, so the badge is
        /// hidden.
        /// </summary>
        public bool ShowTogetherBadge => Together > 0 && !ApprovedWithRemark;

        public int Together { get; set; }

        public bool HasTogether => Together > 0;

        public bool HasRemarkLine => ApprovedWithRemark;

        public string TogetherLabel => StringTable.GetString25() + Together.ToString();

        public string TogetherTip => StringTable.GetString26() + Together.ToString() + StringTable.GetString27();

        /// <summary>
        /// The remark takes precedence over the Together label; at most one of them is appended.
        /// </summary>
        public override string ToString() {
            return Name + StringTable.GetString28() + StatusLabel + StringTable.GetString28() + Detail
                + (ApprovedWithRemark ? StringTable.GetString28() + Remark : HasTogether ? StringTable.GetString28() + TogetherLabel : string.Empty);
        }

        /// <summary>
        /// Equal values return early, so Toggled fires only on a real change.
        /// </summary>
        public bool IsChecked {
            get => _isChecked;
            set {
                if (_isChecked == value) {
                    return;
                }
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString29()));
                Toggled?.Invoke();
            }
        }

        public event Action Toggled;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Marked openings show one dimension after a prefix; others show two dimensions joined.
        /// The offset is converted to mm and then divided by 1000, giving metres with an explicit
        /// sign prefix when it is not negative. The route appears only when To is non-empty, with
        /// From included when present.
        /// </summary>
        private static string BuildDetail(FamilyInstance instance, string from, string to) {
            string size;
            if (OpeningUtilities.HasOpeningMarker(instance)) {
                size = StringTable.GetString30() + ToRoundedMm(SleeveMatcher.GetDouble(instance, StringTable.GetString31())).ToString();
            } else {
                size = ToRoundedMm(SleeveMatcher.GetDouble(instance, StringTable.GetString32())).ToString()
                    + StringTable.GetString33()
                    + ToRoundedMm(SleeveMatcher.GetDouble(instance, StringTable.GetString34())).ToString();
            }
            string detail = size;
            if (instance.LookupParameter(StringTable.GetString35()) != null) {
                double offsetM = UnitUtils.ConvertFromInternalUnits(SleeveMatcher.GetDouble(instance, StringTable.GetString35()), UnitTypeId.Millimeters) / 1000d;
                detail = detail + StringTable.GetString36() + (offsetM >= 0d ? StringTable.GetString37() : string.Empty)
                    + offsetM.ToString(StringTable.GetString38(), CultureInfo.CurrentCulture);
            }
            if (to.Length > 0) {
                detail += from.Length > 0 ? StringTable.GetString40() + from + StringTable.GetString41() + to : StringTable.GetString39() + to;
            }
            return detail;
        }

        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 mm becomes 2 and 3.5 mm becomes 4.
        /// </summary>
        internal static double ToRoundedMm(double value) {
            return Math.Round(UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters));
        }
    }
}
