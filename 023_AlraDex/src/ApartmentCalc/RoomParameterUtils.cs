/*
 * Reads, writes and creates the apartment parameters that Revit rooms carry. A case-insensitive
 * name table maps both the standard names and the names configured in the settings to their
 * definitions, so messages can name the standard parameter behind an alias. Reads look a parameter
 * up by name and convert it by storage type, turning API errors into null, false or zero. Writes
 * go through Resolve and the same storage switch, write only when the value changes, and send
 * refusals into a ChangeReport; per-report state kept in a weak table deduplicates those lines and
 * caps how many are listed. A survey of room parameters, taken from the first room or else from
 * the Rooms bindings, feeds the profile slots that describe how each definition fits the project.
 * Creation and binding borrow a temporary shared parameter file through DefinitionFileScope, and
 * CreateSharedParams and SetVaryBetweenGroups roll their own transaction back when nothing
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApartmentImport;
using ApartmentRooms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace ApartmentCalc
{
    // Reading and writing the apartment parameters on rooms, and creating them on the project.
    public static partial class RoomParameterUtils
    {
        /// <summary>
        /// Maps a parameter name to its definition, ignoring case under the current culture.
        /// RegisterDefinitions fills it with the standard names and then with the configured
        /// aliases. Entries are only added or overwritten, never removed, so an alias from an
        /// earlier call stays recognised after the settings change. DefOf is its only reader.
        /// </summary>
        private static readonly Dictionary<string, ParamDefinition> Known =
            new Dictionary<string, ParamDefinition>(StringComparer.CurrentCultureIgnoreCase);

        // Only the first refusals are listed; the rest are counted in a single closing line.
        private const int MaxRefusals = 10;

        /// <summary>
        /// Attaches one LogState to each ChangeReport without keeping the report alive. Counters,
        /// dedup keys and the blocked-element cache therefore last exactly as long as the report
        /// they describe, and two reports never share them.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ChangeReport, LogState> Logs =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ChangeReport, LogState>();

        /// <summary>
        /// Runs before any member is first used, so the standard names are recognised even if no
        /// settings were ever applied.
        /// </summary>
        static RoomParameterUtils()
        {
            RegisterDefinitions(null);
        }

        /// <summary>
        /// Standard names go in first and configured aliases on top of them. An alias that equals
        /// another definition's standard name therefore ends up pointing at the aliased definition.
        /// Example: if a setting renames a definition to "Flat", both its standard name and "Flat"
        /// then resolve to that definition.
        /// </summary>
        public static void RegisterDefinitions(ApartmentsSettings settings)
        {
            List<ParamDefinition> catalogue = ParamRegistry.All;

            // Standard names are always recognised, whatever the settings say.
            foreach (ParamDefinition def in catalogue)
            {
                Known[def.Name] = def;
            }

            // With no settings, only the standard names are registered; the static constructor
            // relies on this.
            if (settings == null)
            {
                return;
            }
            foreach (ParamDefinition def in catalogue)
            {
                // Aliases are trimmed before they are stored because DefOf trims the looked-up
                // name too. Blank aliases are skipped, so an unset setting never maps an empty
                // key.
                string alias = settings.ParamName(def.Key);
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    Known[alias.Trim()] = def;
                }
            }
        }

        /// <summary>
        /// Returns null for a blank name or for a name that is neither a standard name nor a
        /// registered alias. Callers use the definition only to enrich messages or to decide
        /// whether an absent parameter matters.
        /// </summary>
        private static ParamDefinition DefOf(string name)
        {
            ParamDefinition def;
            return string.IsNullOrWhiteSpace(name) || !Known.TryGetValue(name.Trim(), out def) ? null : def;
        }

        #region Reading

        /// <summary>
        /// Looks the parameter up by its visible name. A null element, a blank name or any API
        /// exception all give null, and every caller treats that as "parameter absent".
        /// </summary>
        private static Parameter Param(Element element, string name)
        {
            if (element == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            try
            {
                return element.LookupParameter(name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the parameter is absent, when its storage type is none of the four
        /// handled, or when reading throws. A string parameter returns whatever AsString gives.
        /// </summary>
        public static string GetParameterText(Element element, string name)
        {
            Parameter parameter = Param(element, name);
            if (parameter == null)
            {
                return null;
            }
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        return parameter.AsString();
                    case StorageType.Integer:
                        return parameter.AsInteger().ToString(CultureInfo.CurrentCulture);
                    case StorageType.Double:
                        // Currency values skip AsValueString and come back as a plain number
                        // formatted through Invariant. Every other double, such as a length or an
                        // area, comes back as Revit's display text with its units.
                        return IsForge(parameter, SpecTypeId.Currency)
                            ? Invariant(parameter.AsDouble())
                            : parameter.AsValueString();
                    case StorageType.ElementId:
                        return parameter.AsValueString();
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a yes/no value leniently. It accepts any non-zero integer, a double whose
        /// magnitude is at least 0.5 (so 0.6 and -1 are true, while 0.4 is false), or a string that
        /// IsYes accepts. Absent parameters, element-id storage and read errors all read as false.
        /// </summary>
        public static bool GetParameterFlag(Element element, string name)
        {
            Parameter parameter = Param(element, name);
            if (parameter == null)
            {
                return false;
            }
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Integer:
                        return parameter.AsInteger() != 0;
                    case StorageType.Double:
                        return Math.Abs(parameter.AsDouble()) >= 0.5;
                    case StorageType.String:
                        return IsYes(parameter.AsString());
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims the text and lowercases it with the invariant culture, then accepts exactly one of
        /// four localized yes words; any other text is false.
        /// </summary>
        private static bool IsYes(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string v = text.Trim().ToLowerInvariant();
            return v == LocalizedText.Messages.True() || v == LocalizedText.Messages.TrueShort1() || v == LocalizedText.Messages.TrueShort2() || v == LocalizedText.Messages.YesShort();
        }

        /// <summary>
        /// A parameter read as a number: its current value and whether it is there at all.
        /// Areas are optionally converted to square metres.
        /// </summary>
        public static bool TryGetNumber(Element element, string name, bool areaInSquareMetres, out double value)
        {
            // Resetting value to 0 first means an absent parameter or an unhandled storage type
            // returns false with value at zero.
            value = 0;
            Parameter parameter = Param(element, name);
            if (parameter == null)
            {
                return false;
            }
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        // Revit stores areas in square feet. With areaInSquareMetres set, area
                        // parameters are multiplied by 0.09290304 square metres per square foot,
                        // so 100 ft² reads as 9.290304 m². Other doubles, lengths included, are
                        // returned in internal units unchanged.
                        double current = parameter.AsDouble();
                        value = areaInSquareMetres && IsForge(parameter, SpecTypeId.Area)
                            ? current * 0.09290304
                            : current;
                        return true;
                    case StorageType.Integer:
                        value = parameter.AsInteger();
                        return true;
                    case StorageType.String:
                        // A text parameter counts as a number only when TryParseDouble accepts its
                        // content; otherwise the result is false.
                        return TryParseDouble(parameter.AsString(), out value);
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the parameter's definition has a data type and that type equals typeId. A
        /// null parameter, a null id or an exception while reading the type all give false, so
        /// callers then treat the value as a plain number.
        /// </summary>
        private static bool IsForge(Parameter parameter, ForgeTypeId typeId)
        {
            ForgeTypeId dataType;
            try
            {
                dataType = parameter == null ? null : DataTypeOf(parameter.Definition);
            }
            catch
            {
                return false;
            }
            return dataType != null && typeId != null && dataType == typeId;
        }

        /// <summary>
        /// Formats with the number format taken from the localized messages, under the current
        /// culture. SetDouble writes this text into string parameters and GetParameterText returns
        /// it for currency values, so both produce the same text for the same number.
        /// </summary>
        private static string Invariant(double value)
        {
            return value.ToString(LocalizedText.Messages.NumberTextFormat(), CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Tries the current culture first, then replaces commas with dots and tries the invariant
        /// culture. Example in a culture whose decimal separator is a dot: "12,5" fails the first
        /// parse because NumberStyles.Float allows no thousands separators, and the second parse
        /// reads "12.5" as 12.5.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string t = text.Trim();
            return double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Accepts integer text in the current culture, then in the invariant culture, then
        /// whole-valued decimals. "3.0" or "3,0" become 3, while "3.5" is rejected because it
        /// differs from its rounding by more than 1e-09. The magnitude check keeps the cast within
        /// int range.
        /// </summary>
        private static bool TryParseInt(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string t = text.Trim();
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
            double number;
            if (TryParseDouble(t, out number) && Math.Abs(number - Math.Round(number)) < 1e-09 && Math.Abs(number) <= int.MaxValue)
            {
                value = (int)Math.Round(number);
                return true;
            }
            return false;
        }

        #endregion

        #region Writing

        // One survey per run, shared by every property.
        public static void ApplySettings(Document document, ApartmentsSettings settings)
        {
            // With no settings nothing changes, not even the alias table.
            if (settings == null)
            {
                return;
            }

            IDictionary<string, string> names = null;
            ICollection<string> placed = null;
            if (document != null)
            {
                // names are the parameter names stored in the model. placed collects the names of
                // the parameters the rooms carry, compared case-sensitively under the current
                // culture.
                names = ApartmentModelMap.Read(document);

                try
                {
                    HashSet<string> reaches = new HashSet<string>(StringComparer.CurrentCulture);
                    bool none;
                    foreach (RoomParamInfo info in CollectRoomParameters(document, out none))
                    {
                        reaches.Add(info.Name);
                    }
                    placed = reaches;
                }
                catch
                {
                    // If collecting the room parameters throws, placed is passed on as null rather
                    // than as a partial set.
                    placed = null;
                }
            }

            settings.ApplyModelMap(names, placed);
            // Registration runs after ApplyModelMap, so the aliases recorded in Known are the
            // parameter names as the settings hold them once the map is applied.
            RegisterDefinitions(settings);
        }

        /// <summary>
        /// Returns the log state of a report, creating an empty one on first use. A null report
        /// gives null, which silences all reporting.
        /// </summary>
        private static LogState Once(ChangeReport failures)
        {
            return failures == null ? null : Logs.GetOrCreateValue(failures);
        }

        /// <summary>
        /// Adds one message to the report. A non-null once key is recorded ignoring case, and a
        /// repeat of that key is dropped. A null key, as used for exception messages, never
        /// deduplicates. The first MaxRefusals messages are listed as they arrive; after that, a
        /// single tail line counts the hidden ones.
        /// </summary>
        private static void Report(ChangeReport failures, string once, string log)
        {
            LogState state = Once(failures);
            if (state == null || string.IsNullOrEmpty(log))
            {
                return;
            }
            if (once != null && !state.Once.Add(once))
            {
                return;
            }

            // Example with MaxRefusals at 10: the 11th message is not listed; Hidden becomes 1 and
            // a tail note is appended. The 12th message rewrites that same note with 2, and so on.
            if (state.Lines < MaxRefusals)
            {
                failures.Failures.Add(log);
                state.Lines++;
                return;
            }

            // Instead of a line: "and N more..."
            state.Hidden++;
            string note = LocalizedText.Messages.MoreIssuesBefore() + state.Hidden + LocalizedText.Messages.MoreIssuesAfter();
            // TailIndex is reused only while it still points inside the list. If the list was
            // cleared or shortened in the meantime, a new tail line is appended and its position
            // is remembered.
            if (state.TailIndex >= 0 && state.TailIndex < failures.Failures.Count)
            {
                failures.Failures[state.TailIndex] = note;
            }
            else
            {
                state.TailIndex = failures.Failures.Count;
                failures.Failures.Add(note);
            }
        }

        /// <summary>
        /// Records an absent parameter. With no report nothing happens. On a write, a known
        /// optional definition is skipped silently. Unknown names, required definitions and every
        /// read are added to MissingParameters on each call, while the readable message is
        /// deduplicated per name through its once key.
        /// </summary>
        private static void Missing(string name, ChangeReport failures, bool forRead)
        {
            if (failures == null)
            {
                return;
            }
            ParamDefinition def = DefOf(name);
            if (def != null && !def.Required && !forRead)
            {
                return;
            }
            failures.MissingParameters.Add(name);
            Report(failures, LocalizedText.Messages.MissingKeyPrefix() + name, Issue(name, def, forRead));
        }

        /// <summary>
        /// Chooses the wording case by case: an unknown name; an optional definition on a read; the
        /// function definition, which gets the shared-room-parameter message; the group definition;
        /// and a generic missing-parameter message for everything else.
        /// </summary>
        private static string Issue(string name, ParamDefinition def, bool forRead)
        {
            if (def == null)
            {
                return LocalizedText.Messages.ParameterNotFoundPrefix() + name + LocalizedText.Messages.ParameterNotFoundSuffix();
            }
            if (forRead && !def.Required)
            {
                return LocalizedText.Messages.ParameterNotFoundPrefix() + name + LocalizedText.Messages.ParameterAbsentSuffix();
            }
            if (def.Key == LocalizedText.Messages.FuncKey())
            {
                return LocalizedText.Messages.SharedRoomParameterPrefix() + name + LocalizedText.Messages.SharedRoomParameterSuffix();
            }
            if (def.Key == LocalizedText.Messages.GroupKey())
            {
                return LocalizedText.Messages.ParameterNotFoundPrefix() + name + LocalizedText.Messages.ParameterNotPresentSuffix();
            }
            return LocalizedText.Messages.ParameterNotFoundPrefix() + name + LocalizedText.Messages.ParameterMissingSuffix();
        }

        /// <summary>
        /// Returns the named parameter of the element and logs its absence through Missing under
        /// the trimmed name. A null element or a blank name returns null without any log line.
        /// </summary>
        private static Parameter Resolve(Element element, string name, ChangeReport failures, bool forRead)
        {
            if (element == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            Parameter parameter = Param(element, name);
            if (parameter == null)
            {
                Missing(name.Trim(), failures, forRead);
            }
            return parameter;
        }

        // Why a workshared element cannot be edited right now, or null; remembered per report.
        private static string Fixed(Element element, ChangeReport failures)
        {
            Document document;
            try
            {
                document = element.Document;
            }
            catch
            {
                return null;
            }
            // Non-workshared documents never block an edit, so they skip both the cache and the
            // checkout query.
            if (document == null || !document.IsWorkshared)
            {
                return null;
            }
            LogState state = Once(failures);
            string held;
            // A cached entry is returned even when it is null. An element found editable once is
            // therefore not queried again for the same report.
            if (state != null && state.Blocked.TryGetValue(element.Id, out held))
            {
                return held;
            }

            string reason = null;
            try
            {
                string owner;
                // An element checked out by another user is reported with the owner's name when
                // Revit supplies one. Otherwise an element in a closed workset is blocked, naming
                // the workset. Any API error counts as not blocked.
                if (WorksharingUtils.GetCheckoutStatus(document, element.Id, out owner) == CheckoutStatus.OwnedByOtherUser)
                {
                    reason = string.IsNullOrWhiteSpace(owner)
                        ? LocalizedText.Messages.ElementOwnedByOtherUser()
                        : LocalizedText.Messages.ElementOwnedByUserPrefix() + owner;
                }
                else
                {
                    Workset workset = document.GetWorksetTable().GetWorkset(element.WorksetId);
                    if (workset != null && !workset.IsOpen)
                    {
                        reason = LocalizedText.Messages.ElementInClosedWorksetPrefix() + workset.Name + LocalizedText.Messages.ClosedWorksetSuffix();
                    }
                }
            }
            catch
            {
                reason = null;
            }

            if (state != null)
            {
                state.Blocked[element.Id] = reason;
            }
            return reason;
        }

        /// <summary>
        /// Logs, once per name, that the value was not set because the parameter's storage type is
        /// handled by none of the branches. When the name maps to a definition, the message also
        /// gives its standard name.
        /// </summary>
        private static void Unknown(string name, ChangeReport failures)
        {
            ParamDefinition def = DefOf(name);
            Report(failures, LocalizedText.Messages.UnknownKeyPrefix() + name, LocalizedText.Messages.CouldNotSetParameter() + name + LocalizedText.Messages.ParameterSkippedMiddle() + (def != null ? LocalizedText.Messages.ParameterKnownAs() + def.Name + LocalizedText.Messages.ParameterScheduleSuffix() : LocalizedText.Messages.ParameterUnknownSuffix()));
        }

        /// <summary>
        /// Logs, once per name, that a text value does not fit the parameter's numeric type. The
        /// value is cut to 40 characters plus an ellipsis, so a 100-character value shows only its
        /// first 40. wrote must not be null; both callers pass a value already checked to be
        /// non-blank.
        /// </summary>
        private static void Mismatch(string name, string wrote, ChangeReport failures)
        {
            ParamDefinition def = DefOf(name);
            string shown = wrote.Length > 40 ? wrote.Substring(0, 40) + LocalizedText.Messages.BadRowEllipsis() : wrote;
            Report(failures, LocalizedText.Messages.MismatchKeyPrefix() + name,
                   LocalizedText.Messages.DoesNotMatchParameterPrefix() + shown + LocalizedText.Messages.NotIntegerMiddle() + name + LocalizedText.Messages.NotIntegerMiddle2() + (def != null ? LocalizedText.Messages.ParameterKnownAs() + def.Name + LocalizedText.Messages.NotIntegerSuffix2() : LocalizedText.Messages.NotIntegerSuffix3()));
        }

        /// <summary>
        /// Writes a text value into whatever storage the parameter has. It returns true only when a
        /// new value was actually set; an unchanged value, an absent parameter, a parse failure or
        /// a refusal all return false. Exceptions are logged together with a description of the
        /// element instead of being thrown.
        /// </summary>
        public static bool TrySetText(Element element, string name, string value, ChangeReport failures)
        {
            Parameter parameter = Resolve(element, name, failures, false);
            if (parameter == null)
            {
                return false;
            }

            // Later messages use the trimmed name, so their dedup keys match those that Resolve
            // produces for absent parameters.
            name = name.Trim();
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        // A null value is written as an empty string. The comparison is ordinal,
                        // so a change in letter case alone still counts as a change and is
                        // written.
                        string text = value ?? string.Empty;
                        if (string.Equals(parameter.AsString() ?? string.Empty, text, StringComparison.Ordinal))
                        {
                            return false;
                        }
                        // Writable runs only after the equality check, so an unchanged value never
                        // triggers its checks or messages.
                        return Writable(element, parameter, name, failures) && parameter.Set(text);

                    case StorageType.Integer:
                        int number;
                        // A blank value clears a numeric parameter to 0 instead of being reported
                        // as a mismatch.
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            number = 0;
                        }
                        else if (!TryParseInt(value, out number))
                        {
                            Mismatch(name, value, failures);
                            return false;
                        }
                        if (parameter.AsInteger() == number)
                        {
                            return false;
                        }
                        return Writable(element, parameter, name, failures) && parameter.Set(number);

                    case StorageType.Double:
                        double asNumber;
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            asNumber = 0;
                        }
                        else if (!TryParseDouble(value, out asNumber))
                        {
                            Mismatch(name, value, failures);
                            return false;
                        }
                        // For doubles, text is taken as square metres when the parameter is an
                        // area, as TrySetNumber does with areaInSquareMetres set. Lengths and
                        // other doubles are written in internal units exactly as typed.
                        return Convert(element, parameter, name, asNumber, true, failures);

                    default:
                        Unknown(name, failures);
                        return false;
                }
            }
            catch (Exception exception)
            {
                Report(failures, null, ExceptionFormatter.ErrorMessage(LocalizedText.Messages.CouldNotSetParameter() + name + LocalizedText.Messages.ConsistencyBetween() + Describe(element), exception));
                return false;
            }
        }

        /// <summary>
        /// Resolve runs with forRead false, so an absent optional parameter is skipped without a
        /// message.
        /// </summary>
        public static bool TrySetNumber(Element element, string name, double value, bool areaInSquareMetres, ChangeReport failures)
        {
            Parameter parameter = Resolve(element, name, failures, false);
            return parameter != null && SetDouble(element, parameter, name.Trim(), value, areaInSquareMetres, failures);
        }

        public static bool TrySetFlag(Element element, string name, bool value, ChangeReport failures)
        {
            // Flags are resolved as if for reading, so an absent flag parameter is always logged,
            // even when its definition is optional. The value passes through SetDouble as 1 or 0:
            // it lands as 1/0 in integer or double storage and as formatted text in string
            // storage.
            Parameter parameter = Resolve(element, name, failures, true);
            return parameter != null && SetDouble(element, parameter, name.Trim(), value ? 1 : 0, false, failures);
        }

        /// <summary>
        /// Dispatches a number by storage type. Each branch compares with the current value first
        /// and returns false when nothing would change, so a repeated run writes nothing.
        /// </summary>
        private static bool SetDouble(Element element, Parameter parameter, string name, double value, bool areaInSquareMetres, ChangeReport failures)
        {
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        return Convert(element, parameter, name, value, areaInSquareMetres, failures);

                    case StorageType.Integer:
                        // Integer storage rounds away from zero: 2.5 becomes 3, -2.5 becomes -3
                        // and 2.4 becomes 2.
                        int whole = (int)Math.Round(value, MidpointRounding.AwayFromZero);
                        if (parameter.AsInteger() == whole)
                        {
                            return false;
                        }
                        return Writable(element, parameter, name, failures) && parameter.Set(whole);

                    case StorageType.String:
                        // String storage receives the number formatted by Invariant, compared
                        // ordinally with the current text.
                        string text = Invariant(value);
                        if (string.Equals(parameter.AsString() ?? string.Empty, text, StringComparison.Ordinal))
                        {
                            return false;
                        }
                        return Writable(element, parameter, name, failures) && parameter.Set(text);

                    default:
                        Unknown(name, failures);
                        return false;
                }
            }
            catch (Exception exception)
            {
                Report(failures, null, ExceptionFormatter.ErrorMessage(LocalizedText.Messages.CouldNotSetParameter() + name + LocalizedText.Messages.ConsistencyBetween() + Describe(element), exception));
                return false;
            }
        }

        /// <summary>
        /// Writes a double once Unwritable has given no reason against it. A refusal is logged once
        /// per name and points to the export settings, naming the standard parameter when the name
        /// is known.
        /// </summary>
        private static bool Convert(Element element, Parameter parameter, string name, double value, bool areaInSquareMetres, ChangeReport failures)
        {
            string blocked = Unwritable(parameter);
            if (blocked != null)
            {
                ParamDefinition def = DefOf(name);
                Report(failures, LocalizedText.Messages.BlockedKeyPrefix() + name, LocalizedText.Messages.CouldNotSetValuePrefix() + name + LocalizedText.Messages.BecauseMiddle() + blocked + LocalizedText.Messages.BlockedSuffix() +
                       (def != null ? LocalizedText.Messages.ParameterKnownAs() + def.Name + LocalizedText.Messages.SpecifyInExportSettings() : LocalizedText.Messages.SpecifyParameterNameInExportSettings()));
                return false;
            }

            // Areas given in square metres are divided by 0.09290304 to get back to square feet;
            // for example, 9.290304 m² becomes 100 ft².
            double intoFeet = areaInSquareMetres && IsForge(parameter, SpecTypeId.Area)
                ? value / 0.09290304
                : value;
            // A difference below 1e-09 counts as unchanged, which absorbs the rounding error of
            // that unit round trip.
            if (Math.Abs(parameter.AsDouble() - intoFeet) < 1e-09)
            {
                return false;
            }
            return Writable(element, parameter, name, failures) && parameter.Set(intoFeet);
        }

        /// <summary>
        /// Lists the room parameters of the document. With at least one room, it reads the first
        /// room's own parameters, built-in ones included, and sets noRooms to false. Without rooms,
        /// it lists only the instance bindings on the Rooms category and noRooms stays true. A null
        /// document also gives an empty list with noRooms true.
        /// </summary>
        public static List<RoomParamInfo> CollectRoomParameters(Document document, out bool noRooms)
        {
            List<RoomParamInfo> infos = new List<RoomParamInfo>();
            noRooms = true;

            if (document == null)
            {
                return infos;
            }

            Room room = RoomCollector.Rooms(document).FirstOrDefault();
            if (room != null)
            {
                noRooms = false;
                foreach (Parameter parameter in room.Parameters)
                {
                    RoomParamInfo info = InfoOf(parameter);
                    if (info != null)
                    {
                        infos.Add(info);
                    }
                }
                return infos;
            }

            // Without rooms: the instance parameters bound to the Rooms category.
            try
            {
                Category category = Category.GetCategory(document, BuiltInCategory.OST_Rooms);
                if (category == null)
                {
                    return infos;
                }

                // Type bindings and keys that are not InternalDefinition are skipped. Infos built
                // here have no parameter instance behind them, so their ReadOnly and BuiltIn
                // values stay at their defaults.
                DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    InternalDefinition definition = iterator.Key as InternalDefinition;
                    InstanceBinding binding = iterator.Current as InstanceBinding;
                    if (definition != null && binding != null && binding.Categories != null && binding.Categories.Contains(category))
                    {
                        RoomParamInfo info = InfoOf(document, definition);
                        if (info != null)
                        {
                            infos.Add(info);
                        }
                    }
                }
            }
            catch
            {
                // An unreadable binding map just leaves the list without shared parameters.
            }

            return infos;
        }

        /// <summary>
        /// Turns one room parameter into an info, or null when the parameter has no definition or
        /// name or when reading fails. Storage and ReadOnly come from the parameter itself;
        /// LocaliseName applies the localized name.
        /// </summary>
        private static RoomParamInfo InfoOf(Parameter parameter)
        {
            try
            {
                Definition definition = parameter == null ? null : parameter.Definition;
                if (definition == null || string.IsNullOrEmpty(definition.Name))
                {
                    return null;
                }

                RoomParamInfo info = new RoomParamInfo
                {
                    Name = definition.Name,
                    Storage = StorageOf(parameter.StorageType),
                    ReadOnly = parameter.IsReadOnly
                };
                LocaliseName(info, definition);

                InternalDefinition internalDef = definition as InternalDefinition;
                // A definition counts as built-in when it maps to a BuiltInParameter.
                // VariesInGroups is read only for project parameters and stays null when unknown;
                // BuildApartmentParam does not treat null as false.
                info.BuiltIn = internalDef != null && internalDef.BuiltInParameter != BuiltInParameter.INVALID;
                if (internalDef != null && !info.BuiltIn)
                {
                    try { info.VariesInGroups = internalDef.VariesAcrossGroups; }
                    catch { info.VariesInGroups = null; }
                }

                try
                {
                    // A GUID is taken only for shared parameters. An exception while reading
                    // IsShared or GUID marks the info as not shared.
                    if (parameter.IsShared)
                    {
                        info.Shared = true;
                        info.Guid = parameter.GUID;
                    }
                }
                catch
                {
                    info.Shared = false;
                }

                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds an info from a binding when there is no room to read. Storage comes from the
        /// definition because there is no parameter to ask. A SharedParameterElement with the
        /// definition's id marks the info as shared and supplies its GUID.
        /// </summary>
        private static RoomParamInfo InfoOf(Document document, InternalDefinition definition)
        {
            try
            {
                if (string.IsNullOrEmpty(definition.Name))
                {
                    return null;
                }

                RoomParamInfo info = new RoomParamInfo
                {
                    Name = definition.Name,
                    Storage = StorageKindOf(definition)
                };

                LocaliseName(info, definition);
                try { info.VariesInGroups = definition.VariesAcrossGroups; }
                catch { info.VariesInGroups = null; }

                SharedParameterElement shared = document.GetElement(definition.Id) as SharedParameterElement;
                if (shared != null)
                {
                    info.Shared = true;
                    info.Guid = shared.GuidValue;
                }

                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps Revit storage types one to one; any other value becomes None.
        /// </summary>
        private static StorageKind StorageOf(StorageType storageType)
        {
            switch (storageType)
            {
                case StorageType.String: return StorageKind.Text;
                case StorageType.Integer: return StorageKind.Integer;
                case StorageType.Double: return StorageKind.Double;
                case StorageType.ElementId: return StorageKind.ElementId;
                default: return StorageKind.None;
            }
        }

        /// <summary>
        /// Derives a storage kind from a definition's data type, for a handful of spec types only.
        /// Multiline text and URLs become text, number of poles becomes integer, and material,
        /// image and load-classification references become element ids. Every other type, a missing
        /// type or an exception gives None.
        /// </summary>
        private static StorageKind Storage(Definition definition)
        {
            try
            {
                ForgeTypeId type = definition.GetDataType();
                if (type == null)
                {
                    return StorageKind.None;
                }
                if (type == SpecTypeId.String.MultilineText || type == SpecTypeId.String.Url)
                {
                    return StorageKind.Text;
                }
                if (type == SpecTypeId.Int.NumberOfPoles)
                {
                    return StorageKind.Integer;
                }
                if (type == SpecTypeId.Reference.Material || type == SpecTypeId.Reference.Image || type == SpecTypeId.Reference.LoadClassification)
                {
                    return StorageKind.ElementId;
                }
            }
            catch
            {
                // unavailable data type: the value is unreadable anyway
            }
            return StorageKind.None;
        }

        /// <summary>Whether any room placed in a group is an apartment room: its function is one
        /// of the purposes, or it carries an apartment value.</summary>
        public static bool AnyRoomMatches(Document document, ApartmentsSettings settings)
        {
            if (document == null || settings == null)
            {
                return false;
            }

            // Purposes are compared ignoring case under the current culture. Both parameter names
            // come from the settings, so aliases are honoured.
            HashSet<string> purposes = new HashSet<string>(settings.Purposes, StringComparer.CurrentCultureIgnoreCase);
            string funcName = settings.ParamName(LocalizedText.Messages.FuncKey());
            string apartmentName = settings.ParamName(LocalizedText.Messages.ApartmentKey());
            foreach (Room room in RoomCollector.Rooms(document))
            {
                ElementId groupId;
                try
                {
                    groupId = room.GroupId;
                }
                catch
                {
                    continue;
                }
                // Only rooms inside a model group count. Rooms without a group, and rooms whose
                // GroupId cannot be read, are skipped.
                if (groupId == null || groupId == ElementId.InvalidElementId)
                {
                    continue;
                }
                // The scan ends with true at the first grouped room whose trimmed function is a
                // purpose, or failing that, that has any non-blank apartment value.
                if (purposes.Contains((GetParameterText(room, funcName) ?? string.Empty).Trim()))
                {
                    return true;
                }
                if (!string.IsNullOrWhiteSpace(GetParameterText(room, apartmentName)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the room parameter infos into one index, keeping the first info seen for each
        /// name, and records whether the project has rooms. The grouped-apartment check runs only
        /// when rooms exist; its answer feeds SameInGroups for every slot built from this survey.
        /// </summary>
        public static InfoIndex BuildSurvey(Document document, ApartmentsSettings settings)
        {
            InfoIndex survey = new InfoIndex();
            if (document == null)
            {
                return survey;
            }

            bool noRooms;
            foreach (RoomParamInfo info in CollectRoomParameters(document, out noRooms))
            {
                if (!survey.Infos.ContainsKey(info.Name))
                {
                    survey.Infos[info.Name] = info;
                }
            }
            survey.NoRooms = noRooms;
            survey.ApartmentRoomsInGroups = !noRooms && AnyRoomMatches(document, settings);
            return survey;
        }

        /// <summary>
        /// Builds the profile row for one definition from its configured name, source and
        /// absent-profile name. NotNeeded marks the number definition when the settings use the
        /// system number. FitChecker compares the definition's kind with the surveyed info and may
        /// add a note. Without a survey or a matching info, Ours, SameInGroups and CanRecreate keep
        /// their defaults.
        /// </summary>
        public static ProfileSlot BuildApartmentParam(ParamDefinition def, ApartmentsSettings settings, InfoIndex survey)
        {
            string name = settings.ParamName(def.Key);
            ProfileSlot slot = new ProfileSlot
            {
                Definition = def,
                Name = name,
                Source = settings.ParamSourceOf(def.Key),
                AbsentProfileName = settings.AbsentProfileName(def.Key),
                NotNeeded = def.Key == LocalizedText.Messages.NumberKey() && settings.UseSystemNumber,
                Info = survey != null ? survey.Lookup(name) : null
            };

            string note;
            slot.Fit = FitChecker.Check(def.Kind, slot.Info, out note);
            slot.FitNote = note;
            if (slot.Info != null && survey != null)
            {
                // Ours means a shared parameter whose GUID ParamRegistry.IsOwnGuid accepts.
                slot.Ours = slot.Info.Shared && ParamRegistry.IsOwnGuid(slot.Info.Guid);
                // SameInGroups flags a project parameter that may not vary between groups while
                // apartment rooms sit in groups. VariesInGroups must be exactly false, so an
                // unknown (null) value does not set the flag.
                slot.SameInGroups = survey.ApartmentRoomsInGroups && !slot.Info.BuiltIn && slot.Info.VariesInGroups == false;
                // CanRecreate also needs the parameter to be shared under exactly this
                // definition's GUID, not to be a currency, and the definition to be a number or an
                // integer.
                slot.CanRecreate = slot.SameInGroups && slot.Info.Shared && slot.Info.Guid == def.Guid && !slot.Info.IsCurrency
                    && (def.Kind == ParamKind.Number || def.Kind == ParamKind.Integer);
            }
            return slot;
        }

        /// <summary>
        /// One survey is built per call and shared by all slots, so the room collection and the
        /// grouped-room scan run once rather than once per definition.
        /// </summary>
        public static List<ProfileSlot> BuildParamList(Document document, ApartmentsSettings settings, IList<ParamDefinition> defs)
        {
            InfoIndex survey = BuildSurvey(document, settings);
            return defs
                .Select(delegate (ParamDefinition def) { return BuildApartmentParam(def, settings, survey); })
                .ToList();
        }

        /// <summary>Names that can be offered for picking, optionally only the writable ones.</summary>
        public static List<string> ListParameterNames(Document document, bool writableOnly)
        {
            // Names are deduplicated and sorted case-sensitively under the current culture. With
            // writableOnly set, read-only parameters are dropped; infos taken from bindings when
            // there are no rooms keep the default ReadOnly value.
            bool noRooms;
            return CollectRoomParameters(document, out noRooms)
                .Where(delegate (RoomParamInfo info) { return !writableOnly || !info.ReadOnly; })
                .Select(delegate (RoomParamInfo info) { return info.Name; })
                .Distinct(StringComparer.CurrentCulture)
                .OrderBy(delegate (string name) { return name; }, StringComparer.CurrentCulture)
                .ToList();
        }

        #endregion

        #region Creating

        /// <summary>
        /// Creates the parameters of the given definitions as shared instance parameters on
        /// the Rooms category. Only definitions whose configured name is their own name are
        /// created. Opens its own transaction.
        /// </summary>
        public static CreateResult CreateSharedParams(Document document, ApartmentsSettings settings, IList<ParamDefinition> defs)
        {
            // Null arguments or an empty list return an empty result with no failure line.
            CreateResult result = new CreateResult();
            if (document == null || settings == null || defs == null || defs.Count == 0)
            {
                return result;
            }

            // A definition is created only when its configured name, trimmed, matches its standard
            // name exactly. Every other definition gets a failure line naming both, so a renamed
            // parameter is never created under the standard name.
            List<ParamDefinition> creatable = new List<ParamDefinition>();
            foreach (ParamDefinition def in defs)
            {
                string name = (settings.ParamName(def.Key) ?? string.Empty).Trim();
                if (string.Equals(name, def.Name, StringComparison.Ordinal))
                {
                    creatable.Add(def);
                }
                else
                {
                    result.Failures.Add(LocalizedText.Messages.ShortLocalQuote() + name + LocalizedText.Messages.CreateParameterSquareMiddle() + def.Name + LocalizedText.Messages.CreateParameterNameSuffix());
                }
            }
            if (creatable.Count == 0)
            {
                return result;
            }

            // The Rooms category is checked before the donor file is written, so a project without
            // that category fails without touching the application's shared parameter file
            // setting.
            Category category = Category.GetCategory(document, BuiltInCategory.OST_Rooms);
            if (category == null)
            {
                result.Failures.Add(LocalizedText.Messages.CreateParameterNoRoomCategory());
                return result;
            }

            Application application = document.Application;
            // The donor scope points the application at a temporary shared parameter file and
            // restores the previous one when the using block ends, early returns included. Its own
            // problems go straight into result.Failures.
            using (DefinitionFileScope donor = new DefinitionFileScope(application, result.Failures))
            {
                if (!donor.Ready)
                {
                    // The reasons are already collected.
                    return result;
                }

                try
                {
                    // All bindings of this call share one transaction. Each definition runs inside
                    // its own try, so one failure is reported and the remaining definitions still
                    // proceed.
                    using (Transaction transaction = TransactionHelper.Start(document, LocalizedText.Messages.CreateParameterTransactionName()))
                    {
                        List<string> notes = new List<string>();
                        foreach (ParamDefinition def in creatable)
                        {
                            ExternalDefinition definition;
                            // Definitions are matched by GUID, so the name a definition has in the
                            // donor file does not matter here.
                            if (!donor.Definitions.TryGetValue(def.Guid, out definition))
                            {
                                result.Failures.Add(LocalizedText.Messages.ShortLocalQuote() + def.Name + LocalizedText.Messages.CreateParameterNotInFileSuffix());
                                continue;
                            }

                            try
                            {
                                string blocked = DonorDefinitionProblem(definition, def);
                                if (blocked != null)
                                {
                                    result.Failures.Add(LocalizedText.Messages.ShortLocalQuote() + def.Name + LocalizedText.Messages.FileDefinitionSquareMiddle() + blocked);
                                    continue;
                                }

                                if (!InsertOnRooms(document, application, definition, category, def.Name, result.Failures, notes))
                                {
                                    continue;
                                }
                                // Created counts successful bindings. The vary-between-groups step
                                // that follows runs in the same transaction and produces a note
                                // only when it fails.
                                result.Created++;

                                string note = EnsureVariesAcrossGroups(document, def.Guid, def.Name);
                                if (note != null)
                                {
                                    notes.Add(note);
                                }
                            }
                            catch (Exception exception)
                            {
                                result.Failures.Add(ExceptionFormatter.ErrorMessage(LocalizedText.Messages.ShortLocalQuote() + def.Name + LocalizedText.Messages.CreateParameterParameterSquareSuffix(), exception));
                            }
                        }

                        // With nothing created, the transaction is rolled back and any notes
                        // gathered so far are dropped.
                        if (result.Created == 0)
                        {
                            transaction.RollBack();
                            return result;
                        }

                        string problem;
                        // A failed commit discards everything: Created returns to 0 and the notes,
                        // which describe changes that no longer exist, are not passed on.
                        if (!TransactionHelper.Commit(transaction, out problem))
                        {
                            result.Failures.Add(TransactionHelper.Issue(LocalizedText.Messages.CreateParameterCommitFailed(), problem));
                            result.Created = 0;
                        }
                        else
                        {
                            result.Notes.AddRange(notes);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An exception outside the per-definition handling, for example from starting
                    // the transaction, also resets Created to 0.
                    result.Failures.Add(ExceptionFormatter.ErrorMessage(exception));
                    result.Created = 0;
                }
            }

            return result;
        }

        // Binds the definition to the Rooms category, keeping the categories of an existing binding.
        private static bool InsertOnRooms(Document document, Application application, ExternalDefinition definition, Category category, string wanted, List<string> failures, List<string> notes)
        {
            // An existing shared parameter with the same GUID is looked up first; its project
            // definition and binding decide between inserting a new binding and extending the old
            // one.
            SharedParameterElement existing = SharedParameterElement.Lookup(document, definition.GUID);
            InternalDefinition internalDef = existing == null ? null : existing.GetDefinition();
            ElementBinding old = internalDef == null
                ? null
                : document.ParameterBindings[internalDef] as ElementBinding;

            // actual is the name the project already uses for this GUID, which may differ from
            // wanted; a blank existing name falls back to wanted.
            string actual = existing != null && !string.IsNullOrWhiteSpace(existing.Name) ? existing.Name : wanted;

            if (old == null)
            {
                // With no binding yet, the definition is inserted as an instance parameter of
                // Rooms alone.
                if (!document.ParameterBindings.Insert(definition, application.Create.NewInstanceBinding(OneCategory(application, category))))
                {
                    failures.Add(LocalizedText.Messages.ShortLocalQuote() + wanted + LocalizedText.Messages.CreateParameterNotInsertedSuffix());
                    return false;
                }
            }
            else
            {
                // An existing type binding is refused rather than converted to an instance
                // binding.
                if (!(old is InstanceBinding))
                {
                    failures.Add(LocalizedText.Messages.ShortLocalQuote() + wanted + LocalizedText.Messages.CreateParameterAlreadyOnTypeSuffix());
                    return false;
                }

                // A parameter already bound to Rooms counts as a failure. The wording changes when
                // the project knows the parameter under another name.
                if (old.Categories != null && old.Categories.Contains(category))
                {
                    failures.Add(string.Equals(actual, wanted, StringComparison.Ordinal)
                        ? LocalizedText.Messages.ShortLocalQuote() + wanted + LocalizedText.Messages.CreateParameterAlreadyPresentSuffix()
                        : LocalizedText.Messages.ShortLocalQuote() + wanted + LocalizedText.Messages.CreateParameterPresentUnderMiddle() + actual + LocalizedText.Messages.CreateParameterPresentUnderSuffix());
                    return false;
                }

                // The new binding holds Rooms plus every category of the old binding, so ReInsert
                // extends the binding instead of dropping other categories.
                CategorySet categories = OneCategory(application, category);
                if (old.Categories != null)
                {
                    foreach (Category already in old.Categories)
                    {
                        categories.Insert(already);
                    }
                }

                if (!document.ParameterBindings.ReInsert(internalDef, application.Create.NewInstanceBinding(categories)))
                {
                    failures.Add(LocalizedText.Messages.ShortLocalQuote() + wanted + LocalizedText.Messages.CreateParameterNotInsertedSuffix());
                    return false;
                }
            }

            // The project keeps the name it already had; it is reported back.
            if (!string.Equals(actual, wanted, StringComparison.Ordinal))
            {
                notes.Add(LocalizedText.Messages.ShortLocalQuote() + wanted + LocalizedText.Messages.CreateParameterKeptNameMiddle() + actual + LocalizedText.Messages.CreateParameterPresentUnderSuffix());
            }
            return true;
        }

        /// <summary>
        /// Builds a fresh category set holding only the given category.
        /// </summary>
        private static CategorySet OneCategory(Application application, Category category)
        {
            CategorySet categories = application.Create.NewCategorySet();
            categories.Insert(category);
            return categories;
        }

        // Allows values to vary between groups; returns a note only when that failed.
        private static string EnsureVariesAcrossGroups(Document document, Guid guid, string name)
        {
            try
            {
                SharedParameterElement shared = SharedParameterElement.Lookup(document, guid);
                InternalDefinition definition = shared == null ? null : shared.GetDefinition();
                // There is nothing to do when the parameter cannot be found or already varies. Any
                // exception from the lookup or from the change becomes the returned note.
                if (definition == null || definition.VariesAcrossGroups)
                {
                    return null;
                }

                // This runs inside the caller's transaction, so a rollback or failed commit there
                // undoes it as well.
                definition.SetAllowVaryBetweenGroups(document, true);
                return null;
            }
            catch (Exception exception)
            {
                return LocalizedText.Messages.ShortLocalQuote() + name + LocalizedText.Messages.CreateParameterVaryAcrossGroupsFailedSuffix() + DescribeVaryError(exception);
            }
        }

        /// <summary>
        /// A Revit ArgumentException gets a fixed message asking the user to edit the group; any
        /// other exception is formatted in full.
        /// </summary>
        private static string DescribeVaryError(Exception exception)
        {
            Autodesk.Revit.Exceptions.ArgumentException argument = exception as Autodesk.Revit.Exceptions.ArgumentException;
            if (argument != null)
            {
                return LocalizedText.Messages.VaryAcrossGroupsEditGroupMessage();
            }
            return ExceptionFormatter.ErrorMessage(exception);
        }

        // Lets the existing project parameters of the given definitions vary between groups.
        // Opens its own transaction.
        public static VaryResult SetVaryBetweenGroups(Document document, ApartmentsSettings settings, IList<ParamDefinition> defs)
        {
            VaryResult result = new VaryResult();
            if (document == null || settings == null || defs == null || defs.Count == 0)
            {
                return result;
            }

            // The parameters are found through the first room, so a project without rooms returns
            // an empty result with no failure line.
            Room room = RoomCollector.Rooms(document).FirstOrDefault();
            if (room == null)
            {
                return result;
            }

            List<Tuple<string, ParamDefinition, InternalDefinition, bool>> targets
                = new List<Tuple<string, ParamDefinition, InternalDefinition, bool>>();
            // Each target holds the configured name, the definition, its project definition, and
            // whether it is a shared parameter with a GUID accepted by ParamRegistry. Only project
            // parameters that do not vary yet are collected; one whose VariesAcrossGroups cannot
            // be read is skipped.
            foreach (ParamDefinition def in defs)
            {
                string aliased = settings.ParamName(def.Key);
                Parameter probe = Param(room, aliased);
                InternalDefinition internalDef = probe == null ? null : probe.Definition as InternalDefinition;
                if (internalDef != null && internalDef.BuiltInParameter == BuiltInParameter.INVALID)
                {
                    bool varies;
                    try { varies = internalDef.VariesAcrossGroups; }
                    catch { continue; }
                    if (varies)
                    {
                        continue;
                    }

                    bool shared = false;
                    try
                    {
                        // The shared flag only chooses the advice that VaryAcrossGroupsFailure
                        // adds; a read error counts as not shared.
                        shared = probe.IsShared && ParamRegistry.IsOwnGuid(probe.GUID);
                    }
                    catch
                    {
                        shared = false;
                    }
                    targets.Add(Tuple.Create(aliased, def, internalDef, shared));
                }
            }
            if (targets.Count == 0)
            {
                return result;
            }

            try
            {
                using (Transaction transaction = TransactionHelper.Start(document, LocalizedText.Messages.RefreshVaryAcrossGroupsTransactionName()))
                {
                    string problem;
                    // Each change is attempted on its own; a failing one is logged and the loop
                    // moves on.
                    foreach (Tuple<string, ParamDefinition, InternalDefinition, bool> target in targets)
                    {
                        try
                        {
                            target.Item3.SetAllowVaryBetweenGroups(document, true);
                            result.Done.Add(target.Item1);
                        }
                        catch (Exception exception)
                        {
                            result.Failures.Add(VaryAcrossGroupsFailure(target.Item1, target.Item2, target.Item4, exception));
                        }
                    }

                    if (result.Done.Count == 0)
                    {
                        transaction.RollBack();
                        return result;
                    }

                    // A failed commit clears Done because none of the changes remain. An exception
                    // from starting or committing the transaction does the same.
                    if (!TransactionHelper.Commit(transaction, out problem))
                    {
                        result.Failures.Add(TransactionHelper.Issue(LocalizedText.Messages.RefreshVaryAcrossGroupsCommitFailed(), problem));
                        result.Done.Clear();
                    }
                }
            }
            catch (Exception second)
            {
                result.Failures.Add(ExceptionFormatter.ErrorMessage(second));
                result.Done.Clear();
            }
            return result;
        }

        /// <summary>
        /// Builds the failure text from the name and the error, then adds advice. A parameter that
        /// is not one of these shared parameters gets the shared-parameter suffix. One that is,
        /// with a number or integer definition, gets the recreate suffix. Otherwise the text has no
        /// suffix.
        /// </summary>
        private static string VaryAcrossGroupsFailure(string name, ParamDefinition def, bool shared, Exception exception)
        {
            string head = LocalizedText.Messages.ShortLocalQuote() + name + LocalizedText.Messages.VaryAcrossGroupsFailurePrefix() + DescribeVaryError(exception);
            if (!shared)
            {
                return head + LocalizedText.Messages.VaryAcrossGroupsSharedSuffix();
            }

            if (def.Kind == ParamKind.Number || def.Kind == ParamKind.Integer)
            {
                return head + LocalizedText.Messages.VaryAcrossGroupsRecreateSuffix();
            }

            return head;
        }

        // Binds every given definition to the rooms, one by one, from a temporary definition file.
        public static VaryResult BindParameterDefinitions(Document document, ApartmentsSettings settings, IList<ParamDefinition> defs)
        {
            VaryResult result = new VaryResult();
            if (document == null || settings == null || defs == null || defs.Count == 0)
            {
                return result;
            }

            // The method needs both at least one room and the Rooms category; if either is
            // missing, it adds a single failure line and stops.
            List<Room> rooms = RoomCollector.Rooms(document).ToList();
            Category category = Category.GetCategory(document, BuiltInCategory.OST_Rooms);
            if (rooms.Count == 0 || category == null)
            {
                result.Failures.Add(LocalizedText.Messages.BindNoRoomsFailure());
                return result;
            }

            Application application = document.Application;
            using (DefinitionFileScope donor = new DefinitionFileScope(application, result.Failures))
            {
                if (!donor.Ready)
                {
                    return result;
                }

                try
                {
                    // BindDefinition handles each definition and returns null on success or a
                    // failure text. No transaction is started in this method. An exception
                    // escaping BindDefinition ends the loop, so later definitions are not tried.
                    foreach (ParamDefinition def in defs)
                    {
                        string name = settings.ParamName(def.Key);
                        string failure = BindDefinition(document, application, donor, category, rooms, def, name);
                        if (failure == null)
                        {
                            result.Done.Add(name);
                        }
                        else
                        {
                            result.Failures.Add(failure);
                        }
                    }
                }
                catch (Exception exception)
                {
                    result.Failures.Add(ExceptionFormatter.ErrorMessage(exception));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the text of a string parameter, or the display text for any other storage type;
        /// errors give null.
        /// </summary>
        private static string ValueText(Parameter parameter)
        {
            try
            {
                return parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims the text and caps it at 30 characters plus an ellipsis; null becomes empty.
        /// Example: a 45-character value keeps only its first 30.
        /// </summary>
        private static string Shorten(string text)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length <= 30)
            {
                return text;
            }
            return text.Substring(0, 30) + LocalizedText.Messages.BadRowEllipsis();
        }

        /// <summary>
        /// Reads a number without any unit conversion, unlike TryGetNumber. Doubles stay in
        /// internal units, integers are widened, and strings go through TryParseDouble. Element ids
        /// and errors give false with value 0.
        /// </summary>
        private static bool TryGetRaw(Parameter parameter, out double value)
        {
            value = 0;
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Integer:
                        value = parameter.AsInteger();
                        return true;
                    case StorageType.Double:
                        value = parameter.AsDouble();
                        return true;
                    case StorageType.String:
                        return TryParseDouble(parameter.AsString(), out value);
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Lines counts the listed messages and Hidden those folded into the tail line. TailIndex
        /// is the position of the tail line, or -1 before it exists. Blocked caches Fixed's answer
        /// per element, with null meaning editable. Once holds dedup keys, ignoring case.
        /// </summary>
        private sealed class LogState
        {
            public int Lines;
            public int Hidden;
            public readonly Dictionary<ElementId, string> Blocked = new Dictionary<ElementId, string>();
            public readonly HashSet<string> Once = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            public int TailIndex = -1;
        }

        /// <summary>
        /// Created counts parameters bound in a committed transaction and is reset to 0 when the
        /// commit fails. Summary is the localized prefix followed by that count.
        /// </summary>
        public class CreateResult
        {
            public int Created { get; set; }

            public string Summary
            {
                get { return LocalizedText.Messages.CreatedSummaryPrefix() + Created.ToString(); }
            }

            public List<string> Failures { get; } = new List<string>();

            public List<string> Notes { get; } = new List<string>();
        }

        /// <summary>
        /// Done lists the names that were handled successfully; SetVaryBetweenGroups clears it when
        /// its transaction does not commit.
        /// </summary>
        public class VaryResult
        {
            public List<string> Done { get; } = new List<string>();

            public List<string> Failures { get; } = new List<string>();
        }

        // Points the application at a freshly written temporary shared parameter file,
        // collects its definitions and restores the previous file when disposed.
        private sealed class DefinitionFileScope : IDisposable
        {
            private readonly Application _app;
            private readonly List<string> _failures;
            private string _previous;
            private string _path;
            /// <summary>
            /// _switched is set just before the application's file setting is changed. Dispose
            /// therefore restores the previous setting whenever the switch may have happened, even
            /// if opening the file failed afterwards.
            /// </summary>
            private bool _switched;

            /// <summary>
            /// Ready is true only when the temporary file opened and held at least one external
            /// definition. Callers return early otherwise, because the reasons are already in the
            /// failures list.
            /// </summary>
            public bool Ready { get; private set; }

            /// <summary>
            /// Keyed by GUID; when the file lists a GUID twice, the first definition wins.
            /// </summary>
            public Dictionary<Guid, ExternalDefinition> Definitions { get; } = new Dictionary<Guid, ExternalDefinition>();

            /// <summary>
            /// Runs Open immediately. Any exception from it becomes a failure line and leaves Ready
            /// false, and the using block still disposes the scope.
            /// </summary>
            public DefinitionFileScope(Application app, List<string> failures)
            {
                _app = app;
                _failures = failures;
                try
                {
                    Open();
                }
                catch (Exception exception)
                {
                    Ready = false;
                    _failures.Add(LocalizedText.Messages.DefinitionFileOpenFailed() + ExceptionFormatter.ErrorMessage(exception));
                }
            }

            private void Open()
            {
                // A null previous setting is kept as an empty string, so Restore always has a
                // value to write back.
                _previous = _app.SharedParametersFilename ?? string.Empty;
                // A fresh GUID in the file name keeps concurrent or leftover temporary files from
                // clashing.
                _path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), LocalizedText.Messages.DefinitionFilePrefix() + Guid.NewGuid().ToString(LocalizedText.Messages.GuidFormat()) + LocalizedText.Messages.DefinitionFileExtension());

                try
                {
                    // If writing the file fails, the application's setting is left untouched and
                    // _switched stays false.
                    SharedFileWriter.Write(_path, false);
                }
                catch (Exception exception)
                {
                    _failures.Add(LocalizedText.Messages.DefinitionFileWriteFailed() + ExceptionFormatter.FileErrorMessage(_path, exception));
                    return;
                }

                _switched = true;
                _app.SharedParametersFilename = _path;
                DefinitionFile file = _app.OpenSharedParameterFile();
                if (file == null)
                {
                    _failures.Add(LocalizedText.Messages.DefinitionFileNotOpened());
                    return;
                }

                foreach (DefinitionGroup group in file.Groups)
                {
                    foreach (Definition definition in group.Definitions)
                    {
                        // Every group is scanned and only ExternalDefinition entries are kept.
                        ExternalDefinition external = definition as ExternalDefinition;
                        if (external != null && !Definitions.ContainsKey(external.GUID))
                        {
                            Definitions[external.GUID] = external;
                        }
                    }
                }

                Ready = Definitions.Count > 0;
                if (!Ready)
                {
                    _failures.Add(LocalizedText.Messages.DefinitionFileEmpty());
                }
            }

            /// <summary>
            /// Restores the previous setting before deleting the file, so this scope never leaves
            /// the application pointing at a deleted file. Deletion is attempted even when no
            /// switch happened.
            /// </summary>
            public void Dispose()
            {
                if (_switched)
                {
                    Restore();
                }
                DeleteFile();
            }

            /// <summary>
            /// A failed restore is reported with the previous path when there was one, so the user
            /// can set it back by hand; otherwise the no-previous wording is used.
            /// </summary>
            private void Restore()
            {
                try
                {
                    _app.SharedParametersFilename = _previous;
                }
                catch (Exception exception)
                {
                    string message = ExceptionFormatter.ErrorMessage(exception);
                    _failures.Add(string.IsNullOrWhiteSpace(_previous)
                        ? LocalizedText.Messages.RestoreNoPreviousPrefix() + message + LocalizedText.Messages.RestoreNoPreviousSuffix()
                        : LocalizedText.Messages.RestorePreviousPrefix() + message + LocalizedText.Messages.RestorePreviousMiddle() + _previous);
                }
            }

            private void DeleteFile()
            {
                // There is nothing to delete when Open never chose a path.
                if (string.IsNullOrEmpty(_path))
                {
                    return;
                }
                try
                {
                    if (System.IO.File.Exists(_path))
                    {
                        System.IO.File.Delete(_path);
                    }
                }
                catch
                {
                    // a leftover temporary file is harmless
                }
            }
        }
    }
}
