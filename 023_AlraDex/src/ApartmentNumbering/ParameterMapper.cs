/*
 * Maps apartment-numbering parameter names to their definitions and reads, writes and describes
 * those parameters on Revit rooms. Every lookup goes through FindParameter, and every read and
 * write catches its own exceptions and returns null, false or a failure sentence instead of
 * throwing. Writes report problems into an AllocationResult through Report, which keeps per-result
 * state in a FailureLog (dedup keys, a line cap, cached edit blockers). Survey and row building
 * collect parameter descriptions from the first room, or from the project's room bindings when
 * there are no rooms, and turn them into ParameterRow entries. The Known name table is filled by
 * the static constructor and refilled by ApplySettingsToModel, so settings should be applied
 * before name-based lookups are expected to follow renamed parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Apartments.Core;
using App.Localization;
using ValueType = Apartments.Core.ValueType;

namespace ApartmentNumbering
{
    public static partial class ParameterMapper
    {
        /// <summary>
        /// Maps parameter names to definitions, ignoring case under the current culture. It can
        /// hold several names for one definition: the default name and any name a setting overrides
        /// it with.
        /// </summary>
        private static readonly Dictionary<string, ParamDefinition> Known = new Dictionary<string, ParamDefinition>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Number of failure sentences one AllocationResult may receive before further ones are
        /// folded into a single count line.
        /// </summary>
        private const int MaxRefusals = 10;

        /// <summary>
        /// Attaches a FailureLog to each AllocationResult. The ConditionalWeakTable does not keep
        /// the result alive, so a log goes away with its result and needs no explicit cleanup.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AllocationResult, FailureLog> Logs = new System.Runtime.CompilerServices.ConditionalWeakTable<AllocationResult, FailureLog>();

        static ParameterMapper()
        {
            // With null settings only the default names are registered; settings-based names are
            // added later by ApplySettingsToModel.
            RegisterKnownParameters(null);
        }

        /// <summary>
        /// Default names are always written first, then each non-blank override is added as an
        /// extra key for the same definition. Earlier entries are never removed, so a name
        /// registered by an earlier call keeps resolving. For example, if a key is renamed to "Flat
        /// No", both the default name and "Flat No" resolve to the same definition.
        /// </summary>
        public static void RegisterKnownParameters(AlraDex.Apartments.Models.ApartmentsSettings settings)
        {
            List<ParamDefinition> described = NameDefaults.All;
            foreach (ParamDefinition def in described)
                Known[def.Name] = def;
            if (settings == null)
                return;
            foreach (ParamDefinition def in described)
            {
                string overridden = settings.ParamName(def.Key);
                if (!string.IsNullOrWhiteSpace(overridden))
                    Known[overridden.Trim()] = def;
            }
        }

        /// <summary>
        /// Returns null for blank or unknown names. The name is trimmed, so " Area " and "area"
        /// find the same entry, given case-insensitive keys.
        /// </summary>
        private static ParamDefinition FindDefinition(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            return Known.TryGetValue(name.Trim(), out ParamDefinition def) ? def : null;
        }

        /// <summary>
        /// Central lookup used by every read and write here; a null element, a blank name or an
        /// exception from LookupParameter all come back as null.
        /// </summary>
        private static Autodesk.Revit.DB.Parameter FindParameter(Autodesk.Revit.DB.Element element, string name)
        {
            if (element == null || string.IsNullOrWhiteSpace(name))
                return null;
            try { return element.LookupParameter(name); }
            catch { return null; }
        }

        /// <summary>
        /// Converts a parameter to text by storage type. Currency doubles are formatted as plain
        /// numbers with the StringTable format, so they carry no unit symbol. Other doubles and
        /// element ids use AsValueString, which gives the displayed form with units. Any exception
        /// yields null, the same as a missing parameter.
        /// </summary>
        public static string GetParameterText(Autodesk.Revit.DB.Element element, string name)
        {
            Autodesk.Revit.DB.Parameter parameter = FindParameter(element, name);
            if (parameter == null)
                return null;
            try
            {
                switch (parameter.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.String:
                        return parameter.AsString();
                    case Autodesk.Revit.DB.StorageType.Integer:
                        return parameter.AsInteger().ToString(System.Globalization.CultureInfo.CurrentCulture);
                    case Autodesk.Revit.DB.StorageType.Double:
                        return ContainsType(parameter, Autodesk.Revit.DB.SpecTypeId.Currency)
                            ? ToFileText(parameter.AsDouble())
                            : parameter.AsValueString();
                    case Autodesk.Revit.DB.StorageType.ElementId:
                        return parameter.AsValueString();
                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads a yes/no value from any storage. Integers count as true when non-zero. Doubles
        /// count as true from magnitude 0.5, so 0.4 is false and -0.6 is true. Strings count as
        /// true only when they match one of the localized yes words.
        /// </summary>
        public static bool GetParameterFlag(Autodesk.Revit.DB.Element element, string name)
        {
            Autodesk.Revit.DB.Parameter parameter = FindParameter(element, name);
            if (parameter == null)
                return false;
            try
            {
                switch (parameter.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.Integer:
                        return parameter.AsInteger() != 0;
                    case Autodesk.Revit.DB.StorageType.Double:
                        return Math.Abs(parameter.AsDouble()) >= 0.5;
                    case Autodesk.Revit.DB.StorageType.String:
                        return IsBooleanWord(parameter.AsString());
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The text is trimmed and lowercased with the invariant culture before comparison, so "
        /// YES " matches a lowercase table entry. Blank text is false.
        /// </summary>
        private static bool IsBooleanWord(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string word = text.Trim().ToLowerInvariant();
            return word == StringTable.Yes() || word == StringTable.TextAt402()
                || word == StringTable.Y() || word == StringTable.One();
        }

        /// <summary>
        /// Reads a number from any storage type. For area parameters when isArea is set, the value
        /// is converted from Revit's internal square feet to square metres, so a stored 100 ft²
        /// becomes 9.290304. Integers are widened to double. Strings go through TryParseNumber. On
        /// failure value stays 0 and the result is false.
        /// </summary>
        public static bool TryGetNumber(Autodesk.Revit.DB.Element element, string name, bool isArea, out double value)
        {
            value = 0;
            Autodesk.Revit.DB.Parameter parameter = FindParameter(element, name);
            if (parameter == null)
                return false;
            try
            {
                switch (parameter.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.Double:
                        double stored = parameter.AsDouble();
                        value = isArea && ContainsType(parameter, Autodesk.Revit.DB.SpecTypeId.Area)
                            ? stored * 0.09290304
                            : stored;
                        return true;
                    case Autodesk.Revit.DB.StorageType.Integer:
                        value = parameter.AsInteger();
                        return true;
                    case Autodesk.Revit.DB.StorageType.String:
                        return TryParseNumber(parameter.AsString(), out value);
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// True only when both type ids are non-null and equal. Failure to read the definition's
        /// data type counts as no match, so an unreadable parameter is treated as neither area nor
        /// currency.
        /// </summary>
        private static bool ContainsType(Autodesk.Revit.DB.Parameter parameter, Autodesk.Revit.DB.ForgeTypeId unitType)
        {
            Autodesk.Revit.DB.ForgeTypeId dataType;
            try { dataType = parameter == null ? null : GetDataType(parameter.Definition); }
            catch { return false; }
            return dataType != null && unitType != null && dataType == unitType;
        }

        private static string ToFileText(double amount)
        {
            return amount.ToString(StringTable.Number(), System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Tries the current culture first, then retries with commas turned into dots under the
        /// invariant culture. Under an English culture "12,5" fails the first parse (Float allows
        /// no thousands separators) and then parses as 12.5 from "12.5". Under a culture with a
        /// decimal comma it parses directly.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string trimmed = text.Trim();
            return double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.CurrentCulture, out value)
                   || double.TryParse(trimmed.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Tries integer parsing in the current and then the invariant culture, and finally falls
        /// back to a decimal parse that accepts only whole values.
        /// </summary>
        private static bool TryParseWholeNumber(string text, out int number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string trimmed = text.Trim();
            if (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.CurrentCulture, out number))
                return true;

            if (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out number))
                return true;

            // "3.0" still means three. Accept it, but only when it is a whole
            // number and fits, never by silently rounding.
            double asDouble;
            // "3.0" passes because it differs from its rounding by less than 1e-9, while "3.5"
            // fails. The magnitude check keeps the cast in the int range.
            if (TryParseNumber(trimmed, out asDouble)
                && Math.Abs(asDouble - Math.Round(asDouble)) < 1e-9
                && Math.Abs(asDouble) <= int.MaxValue)
            {
                number = (int)Math.Round(asDouble);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null document still applies the settings, with null maps, and re-registers names. With
        /// a document, the parameter-name read is guarded so that a failure passes null instead of
        /// a partial set.
        /// </summary>
        public static void ApplySettingsToModel(Autodesk.Revit.DB.Document document, AlraDex.Apartments.Models.ApartmentsSettings settings)
        {
            if (settings == null)
                return;

            System.Collections.Generic.IDictionary<string, string> displayNames = null;
            System.Collections.Generic.ICollection<string> writable = null;
            if (document != null)
            {
                displayNames = ApartmentStorage.ReadMapFields(document);

                try
                {
                    System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>(StringComparer.CurrentCulture);
                    // The set holds every collected room parameter name, read-only ones included,
                    // since no ReadOnly filter is applied here.
                    foreach (ParameterInfo d in ParameterMapper.CollectParameterInfos(document, out _))
                        names.Add(d.Name);
                    writable = names;
                }
                catch { writable = null; }
            }

            // The map is applied before re-registering so that RegisterKnownParameters sees the
            // names the settings hold after this call.
            settings.ApplyModelMap(displayNames, writable);
            RegisterKnownParameters(settings);
        }

        private static FailureLog GetLog(AllocationResult failures)
        {
            // A null result means reporting is switched off; callers then get a null log and skip
            // all bookkeeping.
            return failures == null ? null : Logs.GetOrCreateValue(failures);
        }

        /// <summary>
        /// Adds a sentence to the result, dropping it if its once key was already used for this
        /// result (case-insensitive). The first ten sentences are added as they come. After that,
        /// each new one only raises Hidden and rewrites one tail line in place. For example, the
        /// 12th distinct sentence sets Hidden to 2 and replaces the tail added by the 11th. A null
        /// once key skips deduplication.
        /// </summary>
        private static void Report(AllocationResult failures, string once, string sentence)
        {
            FailureLog log = GetLog(failures);
            if (log == null || string.IsNullOrEmpty(sentence))
                return;

            if (once != null && !log.Once.Add(once))
                return;

            if (log.Lines < MaxRefusals)
            {
                failures.Failures.Add(sentence);
                log.Lines++;
                return;
            }

            log.Hidden++;
            string tail = StringTable.SeeAlso() + log.Hidden.ToString() + StringTable.GetString98();
            // The stored index is checked against the list length so that the tail line is added
            // again if the list was cleared or shortened since it was recorded.
            if (log.TailIndex >= 0 && log.TailIndex < failures.Failures.Count)
                failures.Failures[log.TailIndex] = tail;
            else
            {
                log.TailIndex = failures.Failures.Count;
                failures.Failures.Add(tail);
            }
        }

        /// <summary>
        /// Optional definitions are skipped silently unless the caller had already bound the
        /// parameter, which TrySetFlag signals by passing true. Unknown names and required ones are
        /// always recorded. The name goes into MissingParameters each time, while the sentence is
        /// deduplicated per name.
        /// </summary>
        private static void ReportMissing(string name, AllocationResult failures, bool alreadyReported)
        {
            if (failures == null)
                return;

            ParamDefinition def = FindDefinition(name);
            if (def != null && !def.Required && !alreadyReported)
                return;

            failures.MissingParameters.Add(name);
            Report(failures, StringTable.Was() + name, DescribeMissing(name, def, alreadyReported));
        }

        /// <summary>
        /// Picks the sentence by case. An unknown name gets a generic text. An optional parameter
        /// that was bound gets its own text. Two particular definition keys get texts that point to
        /// where the value is expected. Everything else gets a default.
        /// </summary>
        private static string DescribeMissing(string name, ParamDefinition def, bool wasBound)
        {
            if (def == null)
                return StringTable.The() + name + StringTable.ParameterHasNo();
            if (wasBound && !def.Required)
                return StringTable.The() + name + StringTable.AlsoAddedBackWellAddedBack();

            if (def.Key == StringTable.GetString279())
                return StringTable.ThePapartmentArea() + name + StringTable.GreyUnderApartmentArea();
            if (def.Key == StringTable.TextAt624())
                return StringTable.The() + name + StringTable.GreyUnderApartmentNumber();
            return StringTable.The() + name + StringTable.PLeftBlank();
        }

        /// <summary>
        /// Trims the name only for reporting; the lookup itself is done with the name as passed.
        /// </summary>
        private static Autodesk.Revit.DB.Parameter FindOrReport(Autodesk.Revit.DB.Element element, string name, AllocationResult failures, bool alreadyReported)
        {
            if (element == null || string.IsNullOrWhiteSpace(name))
                return null;

            Autodesk.Revit.DB.Parameter found = FindParameter(element, name);
            if (found == null)
                ParameterMapper.ReportMissing(name.Trim(), failures, alreadyReported);
            return found;
        }

        /// <summary>
        /// Explains why an element cannot be edited in a workshared model, or returns null.
        /// Non-workshared documents never block. The answer is cached per element id in the
        /// result's log, and a null answer is cached too, so a repeated element costs one
        /// dictionary lookup.
        /// </summary>
        private static string GetEditBlocker(Autodesk.Revit.DB.Element element, AllocationResult failures)
        {
            try
            {
                if (element == null || element.Document == null || !element.Document.IsWorkshared)
                    return null;
            }
            catch { return null; }

            FailureLog log = GetLog(failures);
            string known;
            if (log != null && log.Blocked.TryGetValue(element.Id, out known))
                return known;

            string why = null;
            try
            {
                string owner;
                // An element checked out by another user is blocked, and the owner's name is shown
                // when Revit provides one. Otherwise the element is blocked only if its workset is
                // closed.
                if (Autodesk.Revit.DB.WorksharingUtils.GetCheckoutStatus(element.Document, element.Id, out owner) == Autodesk.Revit.DB.CheckoutStatus.OwnedByOtherUser)
                {
                    why = string.IsNullOrWhiteSpace(owner)
                        ? StringTable.EditedByAnotherUserInDocument()
                        : StringTable.BelongsTo() + owner;
                }
                else
                {
                    Autodesk.Revit.DB.Workset workset = element.Document.GetWorksetTable().GetWorkset(element.WorksetId);
                    if (workset != null && !workset.IsOpen)
                        why = StringTable.Isonworkset() + workset.Name + StringTable.ClosedAndOutToYou();
                }
            }
            catch { why = null; }

            if (log != null)
                log.Blocked[element.Id] = why;
            return why;
        }

        /// <summary>
        /// Reports a value Revit rejected, keyed per name so each parameter is reported once per
        /// result. The sentence adds the definition's name when the parameter is known.
        /// </summary>
        private static void BadValue(string name, AllocationResult failures)
        {
            ParamDefinition def = FindDefinition(name);
            Report(failures, StringTable.Value() + name, StringTable.CachedString1094() + name
                + StringTable.IsRefusedByPressure() + (def != null ? StringTable.GiveItThe() + def.Name + StringTable.DArgumentBeforeCalling() : StringTable.ItSelf()));
        }

        private static void Refused(string name, string reason, AllocationResult failures)
        {
            ParamDefinition def = FindDefinition(name);
            // Long reasons are cut to 40 characters plus a truncation mark, so a 55-character
            // reason shows its first 40.
            string shown = reason.Length > 40 ? reason.Substring(0, 40) + StringTable.TruncationMark() : reason;
            Report(failures, StringTable.Refused() + name, StringTable.ValueTextWasNotAcceptedByPressure() + shown + StringTable.RefusedMiddle()
                + name + StringTable.RefusedTheValuePleaseCheckParameterWithName1AndWriteTheValueAgain() + (def != null ? StringTable.GiveItThe() + def.Name + StringTable.RefusedDefinitionSuffix() : StringTable.RefusedFallback()));
        }

        /// <summary>
        /// Looks up the parameter and reports it if it is missing. The name is trimmed before
        /// writing so that report keys match those used by FindOrReport.
        /// </summary>
        public static bool TrySetNumber(Autodesk.Revit.DB.Element element, string name, double value, bool isArea, AllocationResult failures)
        {
            Autodesk.Revit.DB.Parameter parameter = ParameterMapper.FindOrReport(element, name, failures, false);
            return parameter != null && ParameterMapper.WriteNumber(element, parameter, name.Trim(), value, isArea, failures);
        }

        public static bool TrySetFlag(Autodesk.Revit.DB.Element element, string name, bool value, AllocationResult failures)
        {
            Autodesk.Revit.DB.Parameter parameter = ParameterMapper.FindOrReport(element, name, failures, true);
            // Flags are written as 1.0 or 0.0 through the numeric path, so an integer yes/no
            // parameter receives 1 or 0 after rounding.
            return parameter != null && ParameterMapper.WriteNumber(element, parameter, name.Trim(), value ? 1.0 : 0.0, false, failures);
        }

        /// <summary>
        /// Returns true only when a value was actually written. A write block, an unchanged value,
        /// a failed edit check or a Set that returns false all give false. An area value is
        /// converted back from square metres to square feet before comparing and writing.
        /// </summary>
        private static bool WriteNumber(Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.Parameter parameter, string name, double value, bool isArea, AllocationResult failures)
        {
            string blocked = ParameterMapper.GetWriteBlock(parameter);
            if (blocked != null)
            {
                ParamDefinition def = FindDefinition(name);
                Report(failures, StringTable.BlockedKey() + name, StringTable.BlockedPrefix() + name + StringTable.HouseNotWritten() + blocked + StringTable.TheValueIsInNeedOfABaseline()
                    + (def != null ? StringTable.GiveItThe() + def.Name + StringTable.BlockedDefinitionSuffix() : StringTable.BlockedFallback()));
                return false;
            }

            double asStored = (isArea && ContainsType(parameter, Autodesk.Revit.DB.SpecTypeId.Area)) ? value / 0.09290304 : value;

            bool isInteger = parameter.StorageType == Autodesk.Revit.DB.StorageType.Integer;
            double current = isInteger ? parameter.AsInteger() : parameter.AsDouble();
            // Values within 1e-9 of the stored one are skipped, so rewriting an identical value
            // neither edits the model nor triggers CanEdit's checks.
            if (Math.Abs(current - asStored) < 1e-9)
                return false;

            if (isInteger)
                return ParameterMapper.CanEdit(element, parameter, name, failures) && parameter.Set((int)Math.Round(asStored));
            return ParameterMapper.CanEdit(element, parameter, name, failures) && parameter.Set(asStored);
        }

        /// <summary>
        /// Prefers the real parameters of the first room, which also covers built-in ones. Without
        /// rooms it falls back to shared and project parameters bound to the Rooms category, and
        /// describedByGuess stays true. It is also true for a null document, though nothing is
        /// returned. Exceptions in the fallback end the scan and keep what was collected so far.
        /// </summary>
        public static List<ParameterInfo> CollectParameterInfos(Autodesk.Revit.DB.Document document, out bool describedByGuess)
        {
            System.Collections.Generic.List<ParameterInfo> result = new System.Collections.Generic.List<ParameterInfo>();
            describedByGuess = true;
            if (document == null)
                return result;

            Autodesk.Revit.DB.Architecture.Room room = RoomGeometry.GetRoomsInDocument(document).FirstOrDefault();
            if (room != null)
            {
                describedByGuess = false;
                foreach (Autodesk.Revit.DB.Parameter parameter in room.Parameters)
                {
                    ParameterInfo info = Describe(parameter);
                    if (info != null)
                        result.Add(info);
                }
                return result;
            }

            try
            {
                Autodesk.Revit.DB.Category category = Autodesk.Revit.DB.Category.GetCategory(document, Autodesk.Revit.DB.BuiltInCategory.OST_Rooms);
                if (category == null)
                    return result;

                Autodesk.Revit.DB.DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    Autodesk.Revit.DB.InternalDefinition definition = iterator.Key as Autodesk.Revit.DB.InternalDefinition;
                    Autodesk.Revit.DB.InstanceBinding binding = iterator.Current as Autodesk.Revit.DB.InstanceBinding;
                    // Only instance bindings that include the Rooms category are described; type
                    // bindings and other categories are skipped.
                    if (definition == null || binding == null || binding.Categories == null || !binding.Categories.Contains(category))
                        continue;
                    ParameterInfo info = Describe(document, definition);
                    if (info != null)
                        result.Add(info);
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Builds a description from a live parameter. Built-in parameters are recognised by a
        /// valid BuiltInParameter. VariesInGroups is read only for non-built-in internal
        /// definitions and is null when unknown. Shared status and GUID come from the parameter.
        /// Any failure drops the whole entry.
        /// </summary>
        private static ParameterInfo Describe(Autodesk.Revit.DB.Parameter parameter)
        {
            try
            {
                Autodesk.Revit.DB.Definition definition = parameter == null ? null : parameter.Definition;
                if (definition == null || string.IsNullOrEmpty(definition.Name))
                    return null;

                ParameterInfo info = new ParameterInfo
                {
                    Name = definition.Name,
                    Storage = ToDataType(parameter.StorageType),
                    ReadOnly = parameter.IsReadOnly,
                };
                ApplyRole(info, definition);

                Autodesk.Revit.DB.InternalDefinition asInternal = definition as Autodesk.Revit.DB.InternalDefinition;
                info.BuiltIn = asInternal != null && asInternal.BuiltInParameter != Autodesk.Revit.DB.BuiltInParameter.INVALID;
                if (asInternal != null && !info.BuiltIn)
                {
                    try { info.VariesInGroups = asInternal.VariesAcrossGroups; }
                    catch { info.VariesInGroups = null; }
                }

                try
                {
                    if (parameter.IsShared)
                    {
                        info.Shared = true;
                        info.Guid = parameter.GUID;
                    }
                }
                catch { info.Shared = false; }
                return info;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a description from a bound definition when no room exists. ReadOnly and BuiltIn
        /// keep their defaults here, and sharing is detected by the definition's element being a
        /// SharedParameterElement.
        /// </summary>
        private static ParameterInfo Describe(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.InternalDefinition definition)
        {
            try
            {
                if (string.IsNullOrEmpty(definition.Name))
                    return null;

                ParameterInfo info = new ParameterInfo
                {
                    Name = definition.Name,
                    Storage = ToDataType(definition),
                };
                ApplyRole(info, definition);

                try { info.VariesInGroups = definition.VariesAcrossGroups; }
                catch { info.VariesInGroups = null; }

                if (document.GetElement(definition.Id) is Autodesk.Revit.DB.SharedParameterElement shared)
                {
                    info.Shared = true;
                    info.Guid = shared.GuidValue;
                }
                return info;
            }
            catch { return null; }
        }

        /// <summary>
        /// Direct mapping from Revit storage to the core value type; unknown storages map to None.
        /// </summary>
        private static ValueType ToDataType(Autodesk.Revit.DB.StorageType storage)
        {
            switch (storage)
            {
                case Autodesk.Revit.DB.StorageType.String:
                    return ValueType.Text;
                case Autodesk.Revit.DB.StorageType.Integer:
                    return ValueType.Integer;
                case Autodesk.Revit.DB.StorageType.Double:
                    return ValueType.Double;
                case Autodesk.Revit.DB.StorageType.ElementId:
                    return ValueType.ElementId;
                default:
                    return ValueType.None;
            }
        }

        /// <summary>
        /// Maps a few specific spec types to value types and returns None for all others, including
        /// when the data type cannot be read.
        /// </summary>
        private static ValueType SpecValueType(Autodesk.Revit.DB.Definition definition)
        {
            try
            {
                Autodesk.Revit.DB.ForgeTypeId unit = definition.GetDataType();
                if (unit == null)
                    return ValueType.None;

                if (unit == Autodesk.Revit.DB.SpecTypeId.String.MultilineText || unit == Autodesk.Revit.DB.SpecTypeId.String.Url)
                    return ValueType.Text;

                if (unit == Autodesk.Revit.DB.SpecTypeId.Int.NumberOfPoles)
                    return ValueType.Integer;

                if (unit == Autodesk.Revit.DB.SpecTypeId.Reference.Material
                    || unit == Autodesk.Revit.DB.SpecTypeId.Reference.Image
                    || unit == Autodesk.Revit.DB.SpecTypeId.Reference.LoadClassification)
                {
                    return ValueType.ElementId;
                }
            }
            catch { }
            return ValueType.None;
        }

        /// <summary>
        /// Looks for a room inside a group that looks like part of an apartment: its purpose text
        /// is one of the configured purposes (case-insensitive, trimmed), or its number parameter
        /// is filled. Rooms outside groups, or whose GroupId cannot be read, are ignored.
        /// </summary>
        public static bool IsApartmentRoomPresent(Autodesk.Revit.DB.Document document, AlraDex.Apartments.Models.ApartmentsSettings settings)
        {
            if (document == null || settings == null)
                return false;

            HashSet<string> purposes = new HashSet<string>(settings.Purposes, StringComparer.CurrentCultureIgnoreCase);
            string purposeParam = settings.ParamName(StringTable.GetString279());
            string numberParam = settings.ParamName(StringTable.GetString201());

            foreach (Autodesk.Revit.DB.Architecture.Room room in RoomGeometry.GetRoomsInDocument(document))
            {
                Autodesk.Revit.DB.ElementId group;
                try { group = room.GroupId; }
                catch { continue; }
                if (group == null || group == Autodesk.Revit.DB.ElementId.InvalidElementId)
                    continue;

                if (purposes.Contains((ParameterMapper.GetParameterText(room, purposeParam) ?? string.Empty).Trim()))
                    return true;
                if (!string.IsNullOrWhiteSpace(ParameterMapper.GetParameterText(room, numberParam)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// When several parameters share a name, the first collected one wins. Apartment rooms in
        /// groups are only looked for when real rooms were found.
        /// </summary>
        public static ParameterSurvey BuildSurvey(Autodesk.Revit.DB.Document document, AlraDex.Apartments.Models.ApartmentsSettings settings)
        {
            ParameterSurvey survey = new ParameterSurvey();
            if (document == null)
                return survey;

            bool guessed;
            foreach (ParameterInfo info in ParameterMapper.CollectParameterInfos(document, out guessed))
            {
                if (!survey.Infos.ContainsKey(info.Name))
                    survey.Infos[info.Name] = info;
            }

            survey.NoRooms = guessed;
            survey.ApartmentRoomsInGroups = !guessed && ParameterMapper.IsApartmentRoomPresent(document, settings);
            return survey;
        }

        /// <summary>
        /// Combines a definition, its configured name and the surveyed parameter into one row. Fit
        /// and its note come from FitChecker. Ownership and group checks apply only when the
        /// parameter was found and a survey exists. CanRecreate needs all of the following:
        /// same-in-groups, a shared parameter with the definition's GUID, a non-currency type, and
        /// a number or integer kind.
        /// </summary>
        public static ParameterRow CreateRow(ParamDefinition def, AlraDex.Apartments.Models.ApartmentsSettings settings, ParameterSurvey survey)
        {
            string name = settings.ParamName(def.Key);
            ParameterRow row = new ParameterRow
            {
                Def = def,
                Name = name,
                Source = settings.ParamSourceOf(def.Key),
                AbsentProfileName = settings.AbsentProfileName(def.Key),
                NotNeeded = def.Key == StringTable.GetString227() && settings.UseSystemNumber,
                Info = survey?.Find(name),
            };

            string caveat;
            row.Fit = FitChecker.Check(def.Kind, row.Info, out caveat);
            row.FitNote = caveat;

            if (row.Info != null && survey != null)
            {
                row.Ours = row.Info.Shared && NameDefaults.IsOwn(row.Info.Guid);
                // VariesInGroups must be exactly false; a null (unknown) value does not count.
                row.SameInGroups = survey.ApartmentRoomsInGroups && !row.Info.BuiltIn
                    && row.Info.VariesInGroups == false;

                row.CanRecreate =
                    row.SameInGroups
                   && row.Info.Shared
                   && row.Info.Guid == def.Guid
                   && !row.Info.IsCurrency
                   && (def.Kind == ParamType.Number || def.Kind == ParamType.Integer);
            }
            return row;
        }

        /// <summary>
        /// One row per definition, in the order given, all built from a single survey of the
        /// document.
        /// </summary>
        public static List<ParameterRow> BuildRows(Autodesk.Revit.DB.Document document, AlraDex.Apartments.Models.ApartmentsSettings settings, IList<ParamDefinition> described)
        {
            ParameterSurvey survey = BuildSurvey(document, settings);
            return described.Select(def => CreateRow(def, settings, survey)).ToList();
        }

        /// <summary>
        /// Names are de-duplicated and sorted with the current culture. With writableOnly set,
        /// read-only parameters are dropped.
        /// </summary>
        public static List<string> GetParameterNames(Autodesk.Revit.DB.Document document, bool writableOnly)
        {
            return CollectParameterInfos(document, out _)
                .Where(info => !writableOnly || !info.ReadOnly)
                .Select(info => info.Name)
                .Distinct(StringComparer.CurrentCulture)
                .OrderBy(name => name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Outcome of a parameter-creation run: how many were created, plus informational notes and
        /// failure sentences.
        /// </summary>
        public class CreationResult
        {
            public int Created { get; set; }
            public List<string> Notes { get; } = new List<string>();
            public List<string> Failures { get; } = new List<string>();
            /// <summary>
            /// Appends the created count to a localized prefix.
            /// </summary>
            public string Summary => StringTable.GetString37() + Created.ToString();
        }

        /// <summary>
        /// Outcome of a sync run: completed items and failure sentences.
        /// </summary>
        public class SyncResult
        {
            public List<string> Done { get; } = new List<string>();
            public List<string> Failures { get; } = new List<string>();
        }

        private sealed partial class TempSharedFile : IDisposable
        {
            /// <summary>
            /// Revit application whose shared parameter file setting is switched while this object
            /// is in use.
            /// </summary>
            private readonly Autodesk.Revit.ApplicationServices.Application _app;
            private readonly List<string> _failures;

            /// <summary>
            /// Shared parameter file path in effect before switching, kept for restoring it.
            /// </summary>
            private string _previous;
            /// <summary>
            /// Path of the temporary file; deleted on disposal when set.
            /// </summary>
            private string _path;
            /// <summary>
            /// True once the application was pointed at the temporary file, so disposal knows to
            /// switch back.
            /// </summary>
            private bool _switched;

            /// <summary>
            /// Definitions from the temporary file, keyed by GUID.
            /// </summary>
            public System.Collections.Generic.Dictionary<System.Guid, Autodesk.Revit.DB.ExternalDefinition> Definitions { get; }
            public bool Ready { get; private set; }

            /// <summary>
            /// Restores the previous state only if a switch happened, then deletes the temporary
            /// file. The order keeps the application from pointing at a deleted file.
            /// </summary>
            public void Dispose()
            {
                if (_switched)
                    LeaveUnloadedState();
                RemoveSharedParameterFile();
            }

            /// <summary>
            /// Errors while deleting are ignored, so disposal does not throw over a leftover file.
            /// </summary>
            private void RemoveSharedParameterFile()
            {
                if (string.IsNullOrEmpty(_path))
                    return;
                try
                {
                    if (System.IO.File.Exists(_path))
                        System.IO.File.Delete(_path);
                }
                catch { }
            }
        }

        /// <summary>
        /// Binds a shared parameter to Rooms as an instance parameter. If its GUID is not yet
        /// bound, a new binding is inserted. An existing type binding is refused. An existing
        /// instance binding that already has Rooms is reported and left alone. Otherwise Rooms is
        /// added to its categories and the binding is reinserted. A note records when the model
        /// already uses the GUID under another name.
        /// </summary>
        private static bool BindToRooms(Autodesk.Revit.DB.Document document, Autodesk.Revit.ApplicationServices.Application application, Autodesk.Revit.DB.ExternalDefinition definition, Autodesk.Revit.DB.Category category, string name, List<string> failures, List<string> notes)
        {
            Autodesk.Revit.DB.SharedParameterElement existing = Autodesk.Revit.DB.SharedParameterElement.Lookup(document, definition.GUID);
            Autodesk.Revit.DB.InternalDefinition alreadyBound = existing == null ? null : existing.GetDefinition();
            Autodesk.Revit.DB.ElementBinding binding = alreadyBound == null
                ? null
                : document.ParameterBindings[alreadyBound] as Autodesk.Revit.DB.ElementBinding;

            // The model's existing name takes precedence for messages, because the GUID identifies
            // the parameter even if its name differs.
            string existingName = existing != null && !string.IsNullOrWhiteSpace(existing.Name) ? existing.Name : name;

            if (binding == null)
            {
                bool bound = document.ParameterBindings.Insert(definition, application.Create.NewInstanceBinding(ParameterMapper.NewCategorySet(application, category)));
                if (!bound)
                {
                    failures.Add(StringTable.PLeft() + name + StringTable.WasNotBoundToTheModelPressureRefusedTheBindingPerhapsTheRoomCategoryWasNotAllowed());
                    return false;
                }
            }
            else
            {
                if (!(binding is Autodesk.Revit.DB.InstanceBinding))
                {
                    failures.Add(StringTable.PLeft() + name + StringTable.WasNotBoundToTheModelAnExistingBindingIsNotAnInstanceBindingMeaningItWasNotDoneBecauseThisToolMustNotAlterExistingBindingsOfTypeParameters());
                    return false;
                }

                if (binding.Categories != null && binding.Categories.Contains(category))
                {
                    failures.Add(string.Equals(existingName, name, StringComparison.Ordinal)
                        ? StringTable.PLeft() + name + StringTable.WasNotBoundToTheModelItIsAlreadyBoundToRooms()
                        : StringTable.PLeft() + name + StringTable.WasNotBoundToTheModelTheGuidUsedWasAlreadyBoundToRoomsUnderTheName() + existingName + StringTable.NameSuffix());
                    return false;
                }

                // The new set starts with Rooms and then copies the old categories, so reinserting
                // extends the binding without dropping any category.
                Autodesk.Revit.DB.CategorySet categories = ParameterMapper.NewCategorySet(application, category);
                if (binding.Categories != null)
                {
                    foreach (Autodesk.Revit.DB.Category existingCategory in binding.Categories)
                        categories.Insert(existingCategory);
                }

                if (!document.ParameterBindings.ReInsert(alreadyBound, application.Create.NewInstanceBinding(categories)))
                {
                    failures.Add(StringTable.PLeft() + name + StringTable.WasNotBoundToTheModelPressureRefusedTheBindingPerhapsTheRoomCategoryWasNotAllowed());
                    return false;
                }
            }

            if (!string.Equals(existingName, name, StringComparison.Ordinal))
                notes.Add(StringTable.PLeft() + name + StringTable.IsUsedInTheModelUnderTheName() + existingName + StringTable.NameSuffix());

            return true;
        }

        private static Autodesk.Revit.DB.CategorySet NewCategorySet(Autodesk.Revit.ApplicationServices.Application application, Autodesk.Revit.DB.Category category)
        {
            Autodesk.Revit.DB.CategorySet categories = application.Create.NewCategorySet();
            categories.Insert(category);
            return categories;
        }

        /// <summary>
        /// Makes the shared parameter vary between groups if it does not already. It returns null
        /// on success, when there is nothing to change or when the parameter is not found, and
        /// returns an error sentence only when Revit throws.
        /// </summary>
        private static string AllowVaryBetweenGroups(Autodesk.Revit.DB.Document document, System.Guid guid, string name)
        {
            try
            {
                Autodesk.Revit.DB.SharedParameterElement element = Autodesk.Revit.DB.SharedParameterElement.Lookup(document, guid);
                Autodesk.Revit.DB.InternalDefinition definition = element == null ? null : element.GetDefinition();
                if (definition == null || definition.VariesAcrossGroups)
                    return null;

                definition.SetAllowVaryBetweenGroups(document, true);
                return null;
            }
            catch (Exception e)
            {
                return StringTable.PLeft() + name + StringTable.HasVaryBetweenGroups() + DescribeException(e);
            }
        }

        /// <summary>
        /// Adds a hint to the save-failure sentence. When group variation could not be allowed, the
        /// hint names that. Otherwise number and integer kinds get a different hint and other kinds
        /// get none.
        /// </summary>
        private static string DescribeSaveFailure(string name, ParamDefinition def, bool groupsAllowed, Exception e)
        {
            string sentence = StringTable.PLeft() + name + StringTable.GetString345() + DescribeException(e);
            if (!groupsAllowed)
                return sentence + StringTable.NudgeAsToWhy();

            return def.Kind == ParamType.Number || def.Kind == ParamType.Integer ? sentence + StringTable.RedOnThisOne() : sentence;
        }

        /// <summary>
        /// String parameters return their raw text, others their displayed value with units; any
        /// failure gives null.
        /// </summary>
        private static string GetDisplayText(Autodesk.Revit.DB.Parameter parameter)
        {
            try
            {
                return parameter.StorageType == Autodesk.Revit.DB.StorageType.String ? parameter.AsString() : parameter.AsValueString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Trims and cuts to 30 characters plus a truncation mark; null becomes empty.
        /// </summary>
        private static string Shorten(string value)
        {
            value = (value ?? string.Empty).Trim();
            return value.Length <= 30 ? value : value.Substring(0, 30) + StringTable.TruncationMark();
        }

        /// <summary>
        /// Reads the stored number without unit conversion, unlike TryGetNumber, so areas stay in
        /// Revit's internal square feet.
        /// </summary>
        private static bool TryReadRaw(Autodesk.Revit.DB.Parameter parameter, out double value)
        {
            value = 0;
            try
            {
                switch (parameter.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.Integer:
                        value = parameter.AsInteger();
                        return true;
                    case Autodesk.Revit.DB.StorageType.Double:
                        value = parameter.AsDouble();
                        return true;
                    case Autodesk.Revit.DB.StorageType.String:
                        return TryParseNumber(parameter.AsString(), out value);
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Per-result reporting state kept in Logs.
        /// </summary>
        private sealed class FailureLog
        {
            /// <summary>
            /// Sentences added so far, capped at MaxRefusals.
            /// </summary>
            public int Lines;
            /// <summary>
            /// Sentences suppressed after the cap; shown in the tail line.
            /// </summary>
            public int Hidden;
            /// <summary>
            /// Cached edit-blocker reasons per element; a null value means the element was checked
            /// and not blocked.
            /// </summary>
            public readonly Dictionary<Autodesk.Revit.DB.ElementId, string> Blocked = new Dictionary<Autodesk.Revit.DB.ElementId, string>();
            /// <summary>
            /// Dedup keys already reported, compared case-insensitively.
            /// </summary>
            public readonly HashSet<string> Once = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            /// <summary>
            /// Index of the tail line in Failures, or -1 before one exists.
            /// </summary>
            public int TailIndex = -1;
        }
    }
}
