using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;            // Element, SpatialElement, Parameter, Transaction, ...
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.ApplicationServices;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Service: which rooms parameter does each job use, and how to write it, read it, create it.
    /// </summary>
    public static class ParamService
    {
        // ---------------------------------------------------------------- the vocabulary

        // Every parameter name Apartments knows, the default ones and the ones the settings link
        // to each key, with the definition it stands for.
        private static readonly Dictionary<string, ParamDef> Known
            = new Dictionary<string, ParamDef>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>How many writing refusals are written out, per operation.</summary>
        private const int MaxRefusals = 10;

        /// <summary>
        /// Keys are held weakly, so a log lives exactly as long as its OperationResult. A new
        /// result always starts with empty counters and an empty lock cache.
        /// </summary>
        private static readonly ConditionalWeakTable<OperationResult, WriteLog> Logs
            = new ConditionalWeakTable<OperationResult, WriteLog>();

        static ParamService()
        {
            // The defaults are loaded before any settings exist, so DefOf already knows the
            // default names.
            Remember(null);
        }

        /// <summary>
        /// Re-read which parameter names the settings link to each key.
        /// </summary>
        public static void Remember(ApartmentsSettings settings)
        {
            // The default names first, then whatever name each key has been linked to.
            var all = ApartmentParams.All;
            // The defaults are written first, so a linked name that equals a default name
            // overrides which definition that name stands for. Names from earlier calls are never
            // removed.
            foreach (var d in all) Known[d.Name] = d;
            if (settings == null) return;
            foreach (var d in all)
            {
                string linked = settings.ParamName(d.Key);
                // An empty or blank link leaves only the default name for that key.
                if (!string.IsNullOrWhiteSpace(linked)) Known[linked.Trim()] = d;
            }
        }

        /// <summary>The definition a parameter name resolves to, if Apartments has a job for it.</summary>
        private static ParamDef DefOf(string name)
        {
            // Names are trimmed and compared in the current culture, ignoring case, like the keys
            // in Known.
            if (string.IsNullOrWhiteSpace(name)) return null;
            ParamDef def;
            return Known.TryGetValue(name.Trim(), out def) ? def : null;
        }

        private static Parameter Lookup(Element element, string name)
        {
            if (element == null || string.IsNullOrWhiteSpace(name)) return null;
            // A failed lookup is treated as a missing parameter.
            try { return element.LookupParameter(name); }
            catch { return null; }
        }

        /// <summary>
        /// Read a parameter as the text it is shown as (value string), whatever its storage type.
        /// </summary>
        public static string GetText(Element element, string name)
        {
            Parameter p = Lookup(element, name);
            if (p == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.AsString();
                    case StorageType.Integer:
                        return p.AsInteger().ToString(CultureInfo.CurrentCulture);
                    case StorageType.Double:
                        // A currency parameter's value string carries its unit symbol; the plain
                        // number is returned instead.
                        return IsSpec(p, SpecTypeId.Currency)
                            ? Number(p.AsDouble())
                            : p.AsValueString();
                    case StorageType.ElementId:
                        return p.AsValueString();
                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        /// <summary>Read a yes/no parameter: any number but 0 is yes, "Да"/"yes"/"true" is yes.</summary>
        public static bool IsYes(Element element, string name)
        {
            Parameter p = Lookup(element, name);
            if (p == null) return false;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Integer:
                        return p.AsInteger() != 0;
                    case StorageType.Double:
                        // A yes/no value stored as a double counts as yes from magnitude 0.5 up,
                        // so 0.4 is no and -0.7 is yes.
                        return Math.Abs(p.AsDouble()) >= 0.5;
                    case StorageType.String:
                        return YesText(p.AsString());
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        private static bool YesText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim().ToLowerInvariant();
            // The text is compared after trimming and ToLowerInvariant, so "ДА", " Yes " and
            // "TRUE" all count as yes. "0", "нет" and any other text count as no.
            return t == "1" || t == "да" || t == "yes" || t == "true";
        }

        /// <summary>
        /// Read a number: areas come back in square metres (internal units are square feet),
        /// anything else as stored. A text value that reads as a number is read as one.
        /// </summary>
        public static bool TryGetNumber(Element element, string name, bool isArea, out double value)
        {
            value = 0;
            Parameter p = Lookup(element, name);
            if (p == null) return false;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        double d = p.AsDouble();
                        // This divides by the same factor that WriteDouble uses, so a read
                        // followed by a write returns the original internal value. For example,
                        // 107.639 ft² reads as 10 m².
                        value = isArea && IsSpec(p, SpecTypeId.Area) ? d * 0.09290304 : d;
                        return true;
                    case StorageType.Integer:
                        value = p.AsInteger();
                        return true;
                    case StorageType.String:
                        return TryParseNumber(p.AsString(), out value);
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The data type of a definition.
        /// </summary>
        private static ForgeTypeId DataTypeOf(Definition definition)
        {
            return AlraDex.Core.Elements.ParamTypes.DataType(definition);
        }

        /// <summary>True when a parameter holds a value of the given forge type.</summary>
        private static bool IsSpec(Parameter parameter, ForgeTypeId spec)
        {
            ForgeTypeId type;
            try { type = parameter == null ? null : DataTypeOf(parameter.Definition); }
            catch { return false; }
            // ForgeTypeId is compared with ==. A type that cannot be read means "not this spec".
            return type != null && spec != null && type == spec;
        }

        private static string Number(double value)
        {
            return value.ToString("0.####", CultureInfo.CurrentCulture);
        }

        /// <summary>Parse "55", "55.5" or "55,5" as a number, whatever the culture says.</summary>
        private static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // The current culture is tried first, then a comma is turned into a point under the
            // invariant culture. This way "55,5" reads as 55.5 in either culture. Under a comma
            // culture, "1,234" reads as 1.234.
            return double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Parse "2" or "2.0" as a whole number of an Integer parameter.</summary>
        private static bool TryParseInteger(string text, out int number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out number))
                return true;
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return true;
            // A whole number written with a fraction, such as "2.0".
            double d;
            // "2.0" or "2,0" is accepted as 2. A fraction off by at least 1e-9, or a magnitude
            // above int.MaxValue, is refused.
            if (TryParseNumber(t, out d) && Math.Abs(d - Math.Round(d)) < 1e-9
                && Math.Abs(d) <= int.MaxValue)
            {
                number = (int)Math.Round(d);
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- the map, and precision

        /// <summary>
        /// Fix, once, which parameter of each job this project uses.
        /// </summary>
        /// <remarks>
        /// Applies the document's parameter map and the names the rooms carry to the settings,
        /// then re-reads the names.
        /// </remarks>
        public static void Resolve(Autodesk.Revit.DB.Document doc, ApartmentsSettings settings)
        {
            if (settings == null) return;
            IDictionary<string, string> map = null;
            ICollection<string> room = null;
            if (doc != null)
            {
                map = DocumentMapping.Read(doc);
                try
                {
                    // Names are compared in the current culture with case, unlike Known.
                    var held = new HashSet<string>(StringComparer.CurrentCulture);
                    bool noRooms;
                    foreach (var info in RoomParameterInfos(doc, out noRooms))
                        held.Add(info.Name);
                    room = held;
                }
                // The room parameters could not be read: the map is applied on its own.
                catch { room = null; }
            }
            settings.ApplyModelMap(map, room);
            // Known is re-read after the settings change, so the new links resolve at once.
            Remember(settings);
        }

        /// <summary>The per-operation refusal log, creating one on first use.</summary>
        private static WriteLog LogOf(OperationResult result)
        {
            return result == null ? null : Logs.GetOrCreateValue(result);
        }

        /// <summary>
        /// Record a refusal to write. The first MaxRefusals are kept in full; after that every
        /// further one is counted instead, and one last line, rewritten in place, says how many
        /// were left out.
        /// </summary>
        /// <param name="once">A key, kept for each distinct one: the same reason is given once, not per room.</param>
        private static void Refuse(OperationResult result, string once, string text)
        {
            WriteLog log = LogOf(result);
            if (log == null || string.IsNullOrEmpty(text)) return;
            // A refusal with a key is reported once per operation. Keys compare
            // case-insensitively, so "missing:Площадь" and "missing:площадь" count as one. A null
            // key is never deduplicated.
            if (once != null && !log.Once.Add(once)) return;

            // A line skipped as a duplicate above is not counted as hidden either. The tail
            // therefore counts only distinct refusals beyond MaxRefusals.
            if (log.Lines < MaxRefusals)
            {
                result.Failures.Add(text);
                log.Lines++;
                return;
            }
            log.Hidden++;
            string tail = "Ещё отказов записи: " + log.Hidden + ".";
            // The tail line is rewritten in place while its index still points inside Failures. If
            // the list was cleared or shortened, a new tail line is appended instead. For example,
            // 13 refusals give 10 full lines and then "Ещё отказов записи: 3.".
            if (log.TailIndex >= 0 && log.TailIndex < result.Failures.Count)
                result.Failures[log.TailIndex] = tail;
            else
            {
                log.TailIndex = result.Failures.Count;
                result.Failures.Add(tail);
            }
        }

        /// <summary>Record one missing parameter, once per name, and say what to do about it.</summary>
        private static void Missing(string name, OperationResult result, bool mark)
        {
            if (result == null) return;
            ParamDef def = DefOf(name);
            // An optional parameter is only reported as missing when a mark was to be set in it.
            if (def != null && !def.Required && !mark) return;

            // MissingParameters receives every call that gets this far. Only the text line is
            // deduplicated by name.
            result.MissingParameters.Add(name);
            Refuse(result, "missing:" + name, MissingText(name, def, mark));
        }

        private static string MissingText(string name, ParamDef def, bool mark)
        {
            if (def == null)
                return "Нет параметра «" + name + "» у помещений.";
            if (mark && !def.Required)
                return "Нет параметра «" + name + "» у помещений, отметка не поставлена. "
                    + "Создайте дополнительные параметры в разделе «Параметры».";
            if (def.Key == "purpose")
                return "Не создан или не связан параметр назначения «" + name + "». "
                    + "Создайте или свяжите его в разделе «Параметры».";
            if (def.Key == "apartmentNumber")
                return "Нет параметра «" + name + "» для номера квартиры. "
                    + "Создайте его в разделе «Параметры» или выберите другой в «Нумерации».";
            return "Нет параметра «" + name + "» у помещений. "
                + "Создайте его или свяжите с параметром проекта в разделе «Параметры».";
        }

        /// <summary>
        /// The parameter a write would go into, or null if there is none: the absence is recorded
        /// once per name, so a 300 room floor reports it once, not 300 times.
        /// </summary>
        private static Parameter Find(Element element, string name, OperationResult result, bool mark)
        {
            if (element == null || string.IsNullOrWhiteSpace(name)) return null;
            Parameter p = Lookup(element, name);
            // The trimmed name is used, so " Площадь" and "Площадь" count as one missing
            // parameter.
            if (p == null) Missing(name.Trim(), result, mark);
            return p;
        }

        /// <summary>
        /// Whether a parameter may be written now: not read-only, and the element is neither held
        /// by another user nor in a closed workset.
        /// </summary>
        private static bool Writable(Element element, Parameter parameter, string name,
            OperationResult result)
        {
            // Read-only is checked before the lock. A read-only parameter is reported once per
            // parameter name, a lock once per room id.
            if (parameter.IsReadOnly)
            {
                Refuse(result, "readonly:" + name,
                    "Не записать «" + name + "» в " + Describe(element) + ": параметр только для чтения "
                    + "или помещение в чужом рабочем наборе.");
                return false;
            }

            string why = Blocked(element, result);
            if (why == null) return true;
            Refuse(result, "room:" + AlraDex.Core.Elements.ElementIds.Text(element.Id),
                "Не записать значения в " + Describe(element) + ": " + why + ".");
            return false;
        }

        /// <summary>
        /// Why an element's parameters cannot be written, or null when they can.
        /// </summary>
        /// <remarks>
        /// In a workshared document an element held by another user, or one in a closed workset,
        /// cannot be written. The answer is kept per element for the operation.
        /// </remarks>
        private static string Blocked(Element element, OperationResult result)
        {
            Document doc;
            try { doc = element.Document; }
            catch { return null; }
            if (doc == null || !doc.IsWorkshared) return null;

            WriteLog log = LogOf(result);
            string cached;
            // Null is cached too, so a writable element is also asked only once per operation.
            // Without a result (log null), the owner is asked on every call.
            if (log != null && log.Blocked.TryGetValue(element.Id, out cached)) return cached;

            string why = null;
            try
            {
                string owner;
                // The owner is checked first. A room held by another user is reported as held,
                // even when its workset is also closed.
                if (WorksharingUtils.GetCheckoutStatus(doc, element.Id, out owner) == CheckoutStatus.OwnedByOtherUser)
                    why = string.IsNullOrWhiteSpace(owner)
                        ? "его держит другой пользователь"
                        : "его держит пользователь " + owner;
                else
                {
                    Workset set = doc.GetWorksetTable().GetWorkset(element.WorksetId);
                    if (set != null && !set.IsOpen) why = "рабочий набор «" + set.Name + "» закрыт";
                }
            }
            // Nothing could be asked: the element is taken as writable.
            catch { why = null; }

            if (log != null) log.Blocked[element.Id] = why;
            return why;
        }

        private static string Describe(Element element)
        {
            if (element == null) return "элемент";
            string id = AlraDex.Core.Elements.ElementIds.Text(element.Id);
            if (!(element is SpatialElement)) return "элемент " + id;

            // The built-in name and number parameters, so the message is the same whichever name
            // the project gave them.
            string number = null, name = null;
            try
            {
                Parameter n = element.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                Parameter m = element.get_Parameter(BuiltInParameter.ROOM_NAME);
                number = n == null ? null : n.AsString();
                name = m == null ? null : m.AsString();
            }
            catch { }
            number = (number ?? "").Trim();
            name = (name ?? "").Trim();

            if (number.Length > 0 && name.Length > 0) return "помещение " + number + " «" + name + "»";
            if (number.Length > 0) return "помещение " + number;
            if (name.Length > 0) return "помещение «" + name + "»";
            return "помещение " + id;
        }

        /// <summary>A parameter that turned out to hold a reference to an element, not a value.</summary>
        private static void Unsupported(string name, OperationResult result)
        {
            ParamDef def = DefOf(name);
            Refuse(result, "type:" + name, "Параметр «" + name + "» хранит ссылку на элемент, а не текст или число. "
                + (def != null ? "Свяжите «" + def.Name + "» с другим параметром в разделе «Параметры»." : "Выберите другой параметр."));
        }

        /// <summary>
        /// The value to write into a numeric parameter did not read as a number.
        /// </summary>
        private static void NotANumber(string name, string value, OperationResult result)
        {
            ParamDef def = DefOf(name);
            // Long values are cut to 40 characters plus an ellipsis, so one refusal line stays
            // short.
            string shown = value.Length > 40 ? value.Substring(0, 40) + "…" : value;
            Refuse(result, "number:" + name, "Не записать «" + shown + "» в «" + name + "»: параметр числовой, "
                + "а значение не число. "
                + (def != null ? "Свяжите «" + def.Name + "» с текстовым параметром в разделе «Параметры»." : "Выберите текстовый параметр."));
        }

        // ---------------------------------------------------------------- typed writes

        /// <summary>
        /// Write text into a parameter: a Text parameter takes it as it is, a Number or an
        /// Integer one reads it as a number, 0 where it is empty; an area one is converted from
        /// square metres. Refused when the text is not a number. False where the value was
        /// already there, so the count says what was changed.
        /// </summary>
        public static bool Set(Element element, string name, string value, OperationResult result)
        {
            Parameter p = Find(element, name, result, false);
            if (p == null) return false;
            name = name.Trim();
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        string text = value ?? string.Empty;
                        // The existing value is compared first. An unchanged value returns false
                        // without asking Writable, so an unchanged room is never reported as
                        // locked or read-only.
                        if (string.Equals(p.AsString() ?? string.Empty, text, StringComparison.Ordinal))
                            return false;
                        return Writable(element, p, name, result) && p.Set(text);
                    case StorageType.Integer:
                        int integer;
                        // Empty text writes 0 into a numeric parameter rather than being refused.
                        if (string.IsNullOrWhiteSpace(value)) integer = 0;
                        else if (!TryParseInteger(value, out integer))
                        { NotANumber(name, value, result); return false; }
                        if (p.AsInteger() == integer) return false;
                        return Writable(element, p, name, result) && p.Set(integer);
                    case StorageType.Double:
                        double number;
                        if (string.IsNullOrWhiteSpace(value)) number = 0;
                        else if (!TryParseNumber(value, out number))
                        { NotANumber(name, value, result); return false; }
                        // WriteDouble is called with isArea true, so text written into an area
                        // parameter is read as square metres. For example, "55,5" is stored as
                        // about 597.4 square feet.
                        return WriteDouble(element, p, name, number, true, result);
                    default:
                        Unsupported(name, result);
                        return false;
                }
            }
            catch (Exception ex)
            {
                // A null key, so every exception is listed, up to MaxRefusals.
                Refuse(result, null, AlraDex.Core.RevitErrors.Line(
                    "Параметр «" + name + "», " + Describe(element), ex));
                return false;
            }
        }

        /// <summary>
        /// Write a number, in whatever storage type the parameter has:
        /// a Text one takes the number as text, whole ones round.
        /// </summary>
        public static bool SetNumber(Element element, string name, double value, bool isArea,
            OperationResult result)
        {
            Parameter p = Find(element, name, result, false);
            return p != null && WriteNumber(element, p, name.Trim(), value, isArea, result);
        }

        /// <summary>Write a yes/no parameter as 1/0.</summary>
        public static bool SetYesNo(Element element, string name, bool value, OperationResult result)
        {
            Parameter p = Find(element, name, result, true);
            return p != null && WriteNumber(element, p, name.Trim(), value ? 1 : 0, false, result);
        }

        private static bool WriteNumber(Element element, Parameter parameter, string name,
            double value, bool isArea, OperationResult result)
        {
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        return WriteDouble(element, parameter, name, value, isArea, result);
                    case StorageType.Integer:
                        // A half rounds away from zero: 2.5 becomes 3 and -2.5 becomes -3, not the
                        // banker's 2 and -2.
                        int whole = (int)Math.Round(value, MidpointRounding.AwayFromZero);
                        if (parameter.AsInteger() == whole) return false;
                        return Writable(element, parameter, name, result) && parameter.Set(whole);
                    case StorageType.String:
                        // The text is formatted with the current culture and up to four decimals.
                        // For example, 12.34567 becomes "12.3457", or "12,3457" under a comma
                        // culture.
                        string text = Number(value);
                        if (string.Equals(parameter.AsString() ?? string.Empty, text, StringComparison.Ordinal))
                            return false;
                        return Writable(element, parameter, name, result) && parameter.Set(text);
                    default:
                        Unsupported(name, result);
                        return false;
                }
            }
            catch (Exception ex)
            {
                Refuse(result, null, AlraDex.Core.RevitErrors.Line(
                    "Параметр «" + name + "», " + Describe(element), ex));
                return false;
            }
        }

        private static bool WriteDouble(Element element, Parameter parameter, string name,
            double value, bool isArea, OperationResult result)
        {
            // Internal units are square feet: only an area parameter is converted.
            double numeric = isArea && IsSpec(parameter, SpecTypeId.Area)
                ? value / 0.09290304
                : value;
            // Differences below 1e-9 in internal units count as equal. This avoids rewriting a
            // value that only drifted through the unit conversion.
            if (Math.Abs(parameter.AsDouble() - numeric) < 1e-9) return false;
            return Writable(element, parameter, name, result) && parameter.Set(numeric);
        }

        // ---------------------------------------------------------------- inspecting the project

        /// <summary>
        /// Every parameter the rooms carry: those of the first room, or, when the project has no
        /// rooms, the instance parameters bound to the Rooms category.
        /// </summary>
        public static List<RoomParamInfo> RoomParameterInfos(Document doc, out bool noRooms)
        {
            var infos = new List<RoomParamInfo>();
            // noRooms stays true when doc is null. In that case Survey does not ask about groups.
            noRooms = true;
            if (doc == null) return infos;

            // Only the first room is inspected. This assumes every room carries the same instance
            // parameters, which category bindings give.
            Room room = RoomGeometry.AllRooms(doc).FirstOrDefault();
            if (room != null)
            {
                noRooms = false;
                foreach (Parameter p in room.Parameters)
                {
                    RoomParamInfo info = InfoOf(p);
                    if (info != null) infos.Add(info);
                }
                return infos;
            }

            // No rooms: the instance bindings that include the Rooms category.
            try
            {
                Category rooms = Category.GetCategory(doc, BuiltInCategory.OST_Rooms);
                if (rooms == null) return infos;
                var iterator = doc.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    var definition = iterator.Key as InternalDefinition;
                    var binding = iterator.Current as InstanceBinding;
                    // Only instance bindings are listed. A type binding to rooms is left out, as
                    // are non-internal keys.
                    if (definition == null || binding == null || binding.Categories == null
                        || !binding.Categories.Contains(rooms)) continue;
                    RoomParamInfo info = InfoOf(doc, definition);
                    if (info != null) infos.Add(info);
                }
            }
            catch { }
            return infos;
        }

        private static RoomParamInfo InfoOf(Parameter parameter)
        {
            try
            {
                Definition definition = parameter == null ? null : parameter.Definition;
                if (definition == null || string.IsNullOrEmpty(definition.Name)) return null;
                var info = new RoomParamInfo
                {
                    Name = definition.Name,
                    Storage = StorageOf(parameter.StorageType),
                    ReadOnly = parameter.IsReadOnly
                };
                FillSpec(info, definition);
                var internalDef = definition as InternalDefinition;
                info.BuiltIn = internalDef != null
                    && internalDef.BuiltInParameter != BuiltInParameter.INVALID;
                // Built-in parameters are not asked about varying across groups. VariesInGroups
                // stays null for them, as it does when the question fails.
                if (internalDef != null && !info.BuiltIn)
                {
                    try { info.VariesInGroups = internalDef.VariesAcrossGroups; }
                    catch { info.VariesInGroups = null; }
                }
                // A failure while reading IsShared leaves Shared false. Any GUID read before the
                // failure is kept.
                try { if (parameter.IsShared) { info.Shared = true; info.Guid = parameter.GUID; } }
                catch { info.Shared = false; }
                return info;
            }
            catch { return null; }
        }

        private static RoomParamInfo InfoOf(Document doc, InternalDefinition definition)
        {
            try
            {
                if (string.IsNullOrEmpty(definition.Name)) return null;
                var info = new RoomParamInfo
                {
                    Name = definition.Name,
                    Storage = StorageOf(definition)
                };
                FillSpec(info, definition);
                try { info.VariesInGroups = definition.VariesAcrossGroups; }
                catch { info.VariesInGroups = null; }
                // Only a shared parameter has a SharedParameterElement. A project parameter gets
                // none, and Shared stays false.
                var shared = doc.GetElement(definition.Id) as SharedParameterElement;
                if (shared != null) { info.Shared = true; info.Guid = shared.GuidValue; }
                return info;
            }
            catch { return null; }
        }

        private static ParamStorage StorageOf(StorageType storage)
        {
            switch (storage)
            {
                case StorageType.String: return ParamStorage.Text;
                case StorageType.Integer: return ParamStorage.Integer;
                case StorageType.Double: return ParamStorage.Double;
                case StorageType.ElementId: return ParamStorage.ElementId;
                default: return ParamStorage.None;
            }
        }

        private static ParamStorage StorageOf(Definition definition)
        {
            if (definition == null) return ParamStorage.None;
            // Yes/no is tested before the spec. A yes/no definition stores an Integer, even though
            // it has a spec type.
            if (AlraDex.Core.Elements.ParamTypes.IsText(definition)) return ParamStorage.Text;
            if (AlraDex.Core.Elements.ParamTypes.IsYesNo(definition)
                || AlraDex.Core.Elements.ParamTypes.IsInteger(definition))
                return ParamStorage.Integer;
            ForgeTypeId spec = AlraDex.Core.Elements.ParamTypes.DataType(definition);
            if (spec == null) return ParamStorage.None;
            // A spec type is stored as a number; any other data type as an element reference.
            if (spec.TypeId.StartsWith("autodesk.spec", StringComparison.OrdinalIgnoreCase))
                return ParamStorage.Double;
            return ParamStorage.ElementId;
        }

        private static void FillSpec(RoomParamInfo info, Definition definition)
        {
            if (definition == null) return;
            ForgeTypeId spec = AlraDex.Core.Elements.ParamTypes.DataType(definition);
            try
            {
                info.IsArea = spec != null && spec == SpecTypeId.Area;
                info.IsCurrency = spec != null && spec == SpecTypeId.Currency;
                info.IsYesNo = AlraDex.Core.Elements.ParamTypes.IsYesNo(definition);
                bool number = spec != null && spec == SpecTypeId.Number;
                // A double of any other spec is flagged when it is a measurable one.
                if (info.Storage == ParamStorage.Double && !info.IsArea && !info.IsCurrency
                    && !number)
                    info.IsMeasured = AlraDex.Core.Elements.ParamTypes.IsMeasurable(spec);
            }
            catch { }
            string type = AlraDex.Core.Elements.ParamTypes.TypeLabel(definition);
            info.TypeLabel = string.IsNullOrEmpty(type) ? null : type;
        }

        /// <summary>
        /// True when any apartment room sits in a group: a difference between rooms then has
        /// to be one the project allows between groups as well.
        /// </summary>
        public static bool ApartmentRoomsInGroups(Document doc, ApartmentsSettings settings)
        {
            if (doc == null || settings == null) return false;
            var purposes = new HashSet<string>(settings.Purposes, StringComparer.CurrentCultureIgnoreCase);
            // A grouped room counts when its purpose is an apartment one or when it has an id.
            string purpose = settings.ParamName("purpose");
            string number = settings.ParamName("id");
            foreach (Room room in RoomGeometry.AllRooms(doc))
            {
                ElementId group;
                try { group = room.GroupId; }
                catch { continue; }
                if (group == null || group == ElementId.InvalidElementId) continue;

                // A grouped room counts when its purpose text is one of the settings' apartment
                // purposes, compared case-insensitively, or when its id parameter is filled in.
                // One such room is enough.
                if (purposes.Contains((GetText(room, purpose) ?? string.Empty).Trim())
                    || !string.IsNullOrWhiteSpace(GetText(room, number)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Everything one project's rooms tell Apartments about its parameters, read once.
        /// </summary>
        public static ParamSurvey Survey(Document doc, ApartmentsSettings settings)
        {
            var survey = new ParamSurvey();
            if (doc == null) return survey;
            bool noRooms;
            foreach (RoomParamInfo info in RoomParameterInfos(doc, out noRooms))
                if (!survey.Infos.ContainsKey(info.Name)) survey.Infos[info.Name] = info;
            survey.NoRooms = noRooms;
            // Grouped apartment rooms can only be asked for when there are rooms.
            survey.ApartmentRoomsInGroups = !noRooms && ApartmentRoomsInGroups(doc, settings);
            return survey;
        }

        /// <summary>One parameter the project has, already checked against its job.</summary>
        public static ParamState Evaluate(ParamDef def, ApartmentsSettings settings,
            ParamSurvey survey)
        {
            string name = settings.ParamName(def.Key);
            var state = new ParamState
            {
                Def = def,
                Name = name,
                Source = settings.ParamSourceOf(def.Key),
                AbsentProfileName = settings.AbsentProfileName(def.Key),
                NotNeeded = def.Key == "roomNumber" && settings.UseSystemNumber,
                Info = survey == null ? null : survey.Find(name)
            };
            string note;
            state.Fit = ParamFits.Check(def.Kind, state.Info, out note);
            state.FitNote = note;
            if (state.Info != null && survey != null)
            {
                state.Ours = state.Info.Shared && ApartmentParams.IsAlraDex(state.Info.Guid);
                // Only a parameter known not to vary in groups, while apartment rooms sit in
                // groups, is flagged.
                state.SameInGroups = survey.ApartmentRoomsInGroups && !state.Info.BuiltIn
                    && state.Info.VariesInGroups == false;
                // Recreating is offered for this job's own shared number parameter that is not
                // a currency one yet.
                state.CanRecreate = state.SameInGroups && state.Info.Shared
                    && state.Info.Guid == def.Guid
                    && !state.Info.IsCurrency
                    && (def.Kind == ParamKind.Number || def.Kind == ParamKind.Integer);
            }
            return state;
        }

        /// <summary>Every given parameter, each checked against what it has to be, from one survey.</summary>
        public static List<ParamState> Inspect(Document doc, ApartmentsSettings settings,
            IList<ParamDef> defs)
        {
            ParamSurvey survey = Survey(doc, settings);
            return defs.Select(def => Evaluate(def, settings, survey)).ToList();
        }

        /// <summary>The names of every parameter rooms carry, sorted, optionally writable ones only.</summary>
        public static List<string> RoomParameterNames(Autodesk.Revit.DB.Document doc, bool writableOnly)
        {
            bool noRooms;
            return RoomParameterInfos(doc, out noRooms)
                .Where(i => !writableOnly || !i.ReadOnly)
                .Select(i => i.Name).Distinct(StringComparer.CurrentCulture)
                .OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        }

        // ---------------------------------------------------------------- project parameters

        /// <summary>The outcome of creating project parameters from the definitions file.</summary>
        public class CreateResult
        {
            public int Created { get; set; }
            public List<string> Failures { get; } = new List<string>();
            /// <summary>Notes about the parameters created.</summary>
            public List<string> Notes { get; } = new List<string>();
            public string Summary { get { return "Добавлено параметров: " + Created; } }
        }

        /// <summary>
        /// Bind every given parameter from the AlraDex shared parameters file to the Rooms
        /// category as an instance parameter, allowing its values to vary between groups, in one
        /// transaction. Only keys still linked to their default name are created. The shared
        /// parameters file the user had selected is put back afterwards.
        /// </summary>
        public static CreateResult CreateMissing(Autodesk.Revit.DB.Document doc,
            ApartmentsSettings settings, IList<ParamDef> defs)
        {
            var result = new CreateResult();
            if (doc == null || settings == null || defs == null || defs.Count == 0) return result;

            // A key linked to another name has no definition in the AlraDex file.
            var defs2 = new List<ParamDef>();
            foreach (ParamDef def in defs)
            {
                string name = (settings.ParamName(def.Key) ?? string.Empty).Trim();
                // The comparison is ordinal, so a key linked to a name that differs only in case
                // or spacing is refused. It is reported as having no definition in the AlraDex
                // file.
                if (string.Equals(name, def.Name, StringComparison.Ordinal)) defs2.Add(def);
                else result.Failures.Add("«" + name + "» не добавлен: такого параметра в файле AlraDex нет. "
                    + "Добавьте его из файла общих параметров компании или верните ключу имя «"
                    + def.Name + "».");
            }
            defs = defs2;
            if (defs.Count == 0) return result;

            Category rooms = Category.GetCategory(doc, BuiltInCategory.OST_Rooms);
            if (rooms == null) { result.Failures.Add("В проекте нет категории «Помещения»."); return result; }
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;

            // The guard swaps the shared parameters file for the AlraDex copy and puts the user's
            // file back on Dispose. That happens after the transaction is disposed, whatever the
            // outcome.
            using (var guard = new AlraDexFile(app, result.Failures))
            {
                if (!guard.Ready) return result;
                try
                {
                    // One transaction for the whole set: one undo step for the user.
                    using (Transaction t = AlraDex.Core.ApiContext.Begin(doc, "AlraDex: параметры квартирографии"))
                    {
                        // Notes are kept only when the transaction commits.
                        var notes = new List<string>();
                        foreach (ParamDef def in defs)
                        {
                            ExternalDefinition ext;
                            if (!guard.Definitions.TryGetValue(def.Guid, out ext))
                                { result.Failures.Add("«" + def.Name + "» не добавлен: его нет в файле общих параметров AlraDex."); continue; }
                            try
                            {
                                // A definition of the wrong type is refused rather than bound.
                                string issue = WrongType(ext, def);
                                if (issue != null)
                                    { result.Failures.Add("«" + def.Name + "» не добавлен: " + issue); continue; }

                                if (!Bind(doc, app, ext, rooms, def.Name, result.Failures, notes)) continue;

                                result.Created++;
                                // A refusal to allow varying between groups does not undo the
                                // binding. The parameter still counts as created and gets a note.
                                string note = AllowVary(doc, def.Guid, def.Name);
                                if (note != null) notes.Add(note);
                            }
                            // One bad definition does not stop the rest.
                            catch (Exception ex) { result.Failures.Add(AlraDex.Core.RevitErrors.Line("«" + def.Name + "»", ex)); }
                        }
                        // Nothing was bound, so the transaction is rolled back and no empty undo
                        // step is left behind.
                        if (result.Created == 0) { t.RollBack(); return result; }
                        string why;
                        if (!AlraDex.Core.ApiContext.Commit(t, out why))
                        {
                            result.Failures.Add(AlraDex.Core.ApiContext.RolledBack("Revit отменил добавление параметров, проект не изменён.", why));
                            // A failed commit undoes every binding, so the count is reset to zero.
                            result.Created = 0;
                        }
                        else
                        {
                            foreach (string note in notes) result.Notes.Add(note);
                        }
                    }
                }
                catch (Exception ex) { result.Failures.Add(AlraDex.Core.RevitErrors.Explain(ex)); result.Created = 0; }
            }
            return result;
        }

        /// <summary>
        /// Bind one AlraDex definition to rooms, under whatever name the model knows it by.
        /// </summary>
        /// <remarks>
        /// A definition not yet in the project is inserted as an instance parameter of rooms. One
        /// already bound as a type parameter, or already bound to rooms, is refused. One bound as
        /// an instance parameter of other categories is re-inserted with rooms added. When the
        /// project knows the parameter under another name, a note says so.
        /// </remarks>
        private static bool Bind(Document doc, Autodesk.Revit.ApplicationServices.Application app, ExternalDefinition definition,
            Category rooms, string name, List<string> failures, List<string> notes)
        {
            SharedParameterElement shared = SharedParameterElement.Lookup(doc, definition.GUID);
            InternalDefinition found = shared == null ? null : shared.GetDefinition();
            // The binding is looked up through the project's own definition, found by GUID. The
            // parameter is recognised even under a different project name.
            ElementBinding existing = found == null ? null : doc.ParameterBindings[found] as ElementBinding;

            // The name the project knows the parameter by.
            string held = shared != null && !string.IsNullOrWhiteSpace(shared.Name) ? shared.Name : name;

            if (existing == null)
            {
                // RoomsOnly is called again for each binding, so no CategorySet is shared between
                // bindings.
                if (!doc.ParameterBindings.Insert(definition, app.Create.NewInstanceBinding(RoomsOnly(app, rooms))))
                    { failures.Add("«" + name + "» не добавлен: Revit отказал в добавлении к помещениям."); return false; }
            }
            else if (!(existing is InstanceBinding))
            {
                failures.Add("«" + name + "» не добавлен: этот параметр AlraDex уже есть в проекте как параметр "
                    + "типа. Сделайте его параметром экземпляра помещений в «Параметрах проекта».");
                return false;
            }
            else if (existing.Categories != null && existing.Categories.Contains(rooms))
            {
                // Already bound to rooms.
                failures.Add(string.Equals(held, name, StringComparison.Ordinal)
                    ? "«" + name + "»: параметр уже есть у помещений. Нажмите «Обновить»."
                    : "«" + name + "»: этот параметр AlraDex уже есть у помещений под именем «"
                    + held + "». Свяжите ключ с ним в списке.");
                return false;
            }
            else
            {
                // Bound to other categories: rooms are added to them and the binding re-inserted.
                CategorySet categories = RoomsOnly(app, rooms);
                if (existing.Categories != null)
                    foreach (Category category in existing.Categories)
                        categories.Insert(category);
                // ReInsert replaces the binding of the existing definition, so the rooms get the
                // same parameter rather than a second one.
                if (!doc.ParameterBindings.ReInsert(found, app.Create.NewInstanceBinding(categories)))
                    { failures.Add("«" + name + "» не добавлен: Revit отказал в добавлении к помещениям."); return false; }
            }

            // A name mismatch is only a note, not a failure: the parameter was bound. The key
            // still has to be linked to the project's name before writes can find it.
            if (!string.Equals(held, name, StringComparison.Ordinal))
                notes.Add("«" + name + "»: в проекте этот параметр AlraDex называется «" + held
                    + "». Свяжите ключ с ним в списке.");
            return true;
        }

        private static CategorySet RoomsOnly(Autodesk.Revit.ApplicationServices.Application app, Category rooms)
        {
            CategorySet set = app.Create.NewCategorySet();
            set.Insert(rooms);
            return set;
        }

        // ---------------------------------------------------------------- account refusals

        /// <summary>
        /// Why a definition does not have the type a parameter needs, or null when it does or
        /// when its type cannot be named.
        /// </summary>
        private static string WrongType(Definition definition, ParamDef def)
        {
            ForgeTypeId spec = DataTypeOf(definition);
            bool ok;
            switch (def.Kind)
            {
                case ParamKind.Area:
                    ok = spec != null && spec == SpecTypeId.Area;
                    break;
                case ParamKind.Number:
                case ParamKind.Integer:
                    // Number and Integer keys are accepted only when the definition's spec is
                    // Currency. Any other spec is reported as the wrong type, which also stops
                    // CreateMissing and RecreateOne.
                    ok = spec != null && spec == SpecTypeId.Currency;
                    break;
                case ParamKind.YesNo:
                    ok = AlraDex.Core.Elements.ParamTypes.IsYesNo(definition);
                    break;
                default:
                    ok = AlraDex.Core.Elements.ParamTypes.IsText(definition);
                    break;
            }
            if (ok) return null;
            string shown = AlraDex.Core.Elements.ParamTypes.TypeLabel(definition);
            if (string.IsNullOrEmpty(shown) && spec != null) shown = spec.TypeId;
            // When the type has no label and no spec id to show, null is returned. That lets the
            // definition through, as if its type were right.
            return string.IsNullOrEmpty(shown) ? null
                : "Revit прочитал его тип как «" + shown + "», а нужен тип «" + def.TypeTitle + "».";
        }

        /// <summary>
        /// Allow a shared parameter to hold different values in different instances of a
        /// group; null when done or not needed, otherwise a note about the refusal.
        /// </summary>
        private static string AllowVary(Document doc, Guid guid, string name)
        {
            try
            {
                SharedParameterElement shared = SharedParameterElement.Lookup(doc, guid);
                InternalDefinition definition = shared == null ? null : shared.GetDefinition();
                // A definition already allowed to vary needs no change. A missing definition
                // returns null too, not a note.
                if (definition == null || definition.VariesAcrossGroups) return null;
                definition.SetAllowVaryBetweenGroups(doc, true);
                return null;
            }
            catch (Exception ex)
            {
                return "«" + name + "»: значения одинаковы во всех экземплярах группы. " + VaryRefusal(ex);
            }
        }

        /// <summary>What a refusal to allow varying between groups means, in words addressed to the user.</summary>
        /// <remarks>
        /// An ArgumentException means the parameter's type cannot vary between groups; other
        /// failures are passed through Revit's own explanation.
        /// </remarks>
        private static string VaryRefusal(Exception ex)
        {
            return ex is Autodesk.Revit.Exceptions.ArgumentException
                ? "Revit не разрешает разные значения в группах для этого типа параметра."
                : AlraDex.Core.RevitErrors.Explain(ex);
        }

        /// <summary>Allow differing values between groups for each given room parameter that does not allow it yet.</summary>
        /// <remarks>
        /// The parameters are looked up by their linked names on the first room; built-in ones and
        /// those that already vary are skipped. All changes go into one transaction, which is
        /// rolled back when nothing succeeded.
        /// </remarks>
        public static GroupsResult AllowVaryInGroups(Document doc, ApartmentsSettings settings,
            IList<ParamDef> defs)
        {
            var result = new GroupsResult();
            if (doc == null || settings == null || defs == null || defs.Count == 0) return result;

            // Parameters are found by name on the first room, so a key whose name no room carries
            // is skipped silently.
            Room room = RoomGeometry.AllRooms(doc).FirstOrDefault();
            if (room == null) return result;

            var todo = new List<Tuple<string, ParamDef, InternalDefinition, bool>>();
            foreach (ParamDef def in defs)
            {
                string name = settings.ParamName(def.Key);
                Parameter parameter = Lookup(room, name);
                var definition = parameter == null ? null : parameter.Definition as InternalDefinition;
                // Built-in parameters are skipped, because their group behaviour is not set this
                // way.
                if (definition == null || definition.BuiltInParameter != BuiltInParameter.INVALID)
                    continue;
                bool varies;
                try { varies = definition.VariesAcrossGroups; }
                catch { continue; }
                if (varies) continue;
                // Whether this is AlraDex's own shared parameter.
                bool ours = false;
                try { ours = parameter.IsShared && ApartmentParams.IsAlraDex(parameter.GUID); }
                catch { ours = false; }
                todo.Add(Tuple.Create(name, def, definition, ours));
            }
            if (todo.Count == 0) return result;

            try
            {
                using (Transaction t = AlraDex.Core.ApiContext.Begin(doc, "AlraDex: разные значения в группах"))
                {
                    foreach (var item in todo)
                    {
                        try { item.Item3.SetAllowVaryBetweenGroups(doc, true); result.Done.Add(item.Item1); }
                        catch (Exception ex)
                        {
                            result.Failures.Add(VaryFailure(item.Item1, item.Item2, item.Item4, ex));
                        }
                    }
                    // If nothing succeeded, the transaction is rolled back, leaving no empty undo
                    // step.
                    if (result.Done.Count == 0) { t.RollBack(); return result; }
                    string why;
                    if (!AlraDex.Core.ApiContext.Commit(t, out why))
                        { result.Failures.Add(AlraDex.Core.ApiContext.RolledBack("Revit отменил правку, разные значения не разрешены.", why));
                          // A failed commit undoes every change, so the done list is cleared to
                          // match the project.
                          result.Done.Clear(); }
                }
            }
            catch (Exception ex) { result.Failures.Add(AlraDex.Core.RevitErrors.Explain(ex)); result.Done.Clear(); }
            return result;
        }

        /// <summary>
        /// Why a parameter refused varying between groups, and what to do: a parameter not of
        /// AlraDex is recreated by hand or relinked; AlraDex's own number parameter is recreated
        /// as a currency one.
        /// </summary>
        private static string VaryFailure(string name, ParamDef def, bool ours, Exception ex)
        {
            string head = "«" + name + "»: " + VaryRefusal(ex);
            if (!ours)
                return head + " Это не параметр AlraDex: пересоздайте его вручную или свяжите ключ с другим параметром.";
            if (def.Kind == ParamKind.Number || def.Kind == ParamKind.Integer)
                return head + " Пересоздайте его с типом «Денежная единица».";
            return head;
        }

        /// <summary>The outcome of the group repairs.</summary>
        public class GroupsResult
        {
            public List<string> Done { get; } = new List<string>();
            public List<string> Failures { get; } = new List<string>();
        }

        // ---------------------------------------------------------------- recreating

        /// <summary>
        /// Delete AlraDex's own project parameters and bind them again from the AlraDex shared
        /// parameters file, allowed to vary between groups, keeping the rooms' values: the repair
        /// for a parameter which cannot be allowed to differ between groups. Each parameter is
        /// recreated in a transaction of its own.
        /// </summary>
        public static GroupsResult Recreate(Document doc, ApartmentsSettings settings,
            IList<ParamDef> defs)
        {
            var result = new GroupsResult();
            if (doc == null || settings == null || defs == null || defs.Count == 0) return result;

            List<Autodesk.Revit.DB.Architecture.Room> rooms = RoomGeometry.AllRooms(doc).ToList();
            Category category = Category.GetCategory(doc, BuiltInCategory.OST_Rooms);
            if (rooms.Count == 0 || category == null)
            { result.Failures.Add("В проекте нет помещений."); return result; }

            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            using (var guard = new AlraDexFile(app, result.Failures))
            {
                if (!guard.Ready) return result;
                try
                {
                    foreach (ParamDef def in defs)
                    {
                        // The name comes from the settings for each key. The failure and done
                        // lists use it, not the default name.
                        string name = settings.ParamName(def.Key);
                        string failure = RecreateOne(doc, app, guard, category, rooms, def, name);
                        if (failure == null) result.Done.Add(name);
                        else result.Failures.Add(failure);
                    }
                }
                catch (Exception ex) { result.Failures.Add(AlraDex.Core.RevitErrors.Explain(ex)); }
            }
            return result;
        }

        private static string RecreateOne(Document doc, Autodesk.Revit.ApplicationServices.Application app, AlraDexFile guard,
            Category category, List<Autodesk.Revit.DB.Architecture.Room> rooms, ParamDef def, string name)
        {
            string prefix = "«" + name + "» не пересоздан: ";

            // The parameter as the first room carries it: it must be AlraDex's own shared one.
            Parameter parameter = Lookup(rooms[0], name);
            Guid previous;
            try
            {
                if (parameter == null || !parameter.IsShared) return prefix + "это не общий параметр.";
                previous = parameter.GUID;
            }
            catch { return prefix + "параметр не прочитался."; }

            // The GUID must match this key's own AlraDex definition. A same-named parameter from
            // another file is never deleted.
            if (previous != def.Guid) return prefix + "это не параметр AlraDex, его пересоздают вручную.";

            ExternalDefinition source;
            if (!guard.Definitions.TryGetValue(def.Guid, out source))
                return prefix + "его нет в файле общих параметров AlraDex.";

            string wrong = WrongType(source, def);
            if (wrong != null) return prefix + wrong;

            var existing = SharedParameterElement.Lookup(doc, previous);
            if (existing == null) return prefix + "Revit не нашёл параметр в проекте.";
            ForgeTypeId held = DataTypeOf(existing.GetDefinition());
            // A parameter already of the currency type is the target state of this repair, so it
            // is not recreated again.
            if (held != null && held == SpecTypeId.Currency) return prefix + "у него уже тип «Денежная единица».";

            // Only an instance parameter bound to the rooms category and nothing else is
            // recreated: a new binding covers rooms only.
            try
            {
                ElementBinding previousBinding = doc.ParameterBindings[existing.GetDefinition()] as ElementBinding;
                // A binding that covers other categories, or a type binding, would be narrowed to
                // rooms alone by the new instance binding. That case is sent to manual recreation.
                if (!(previousBinding is InstanceBinding) || previousBinding.Categories == null
                    || previousBinding.Categories.Size != 1 || !previousBinding.Categories.Contains(category))
                    return prefix + "параметр привязан не только к помещениям по экземпляру, его пересоздают вручную.";
            }
            catch { return prefix + "привязка параметра не прочиталась."; }

            // The rooms' non-zero values, copied back after the parameter is recreated.
            var held2 = new List<KeyValuePair<ElementId, double>>();
            var locked = new List<string>();
            foreach (var room in rooms)
            {
                Parameter p;
                try { p = room.get_Parameter(previous); }
                catch { continue; }
                double value;
                // The value is read through the old GUID, so a room shows its value whatever name
                // the project gave the parameter. Text and whole numbers are read as doubles too.
                if (p == null || !NumberOf(p, out value) || Math.Abs(value) < 1e-12) continue;
                // A value that could not be written back stops the repair before anything changes.
                if (Blocked(room, null) != null) locked.Add(Describe(room));
                else held2.Add(new KeyValuePair<ElementId, double>(room.Id, value));
            }
            // If any room is locked, the repair stops before the transaction. It lists at most
            // three rooms, for example "5 (помещение 101, помещение 102, помещение 103)".
            if (locked.Count > 0)
                return prefix + "помещения заняты другими пользователями или лежат в закрытых наборах: "
                    + locked.Count + " (" + string.Join(", ", locked.Take(3)) + "). Проект не изменён.";

            // Each parameter gets its own transaction, so a refusal for one parameter leaves the
            // others already recreated. Everything from the delete to the copied-back values
            // commits together or not at all.
            using (Transaction t = AlraDex.Core.ApiContext.Begin(doc, "AlraDex: пересоздание параметра " + name))
            {
                try
                {
                    // Deleting the SharedParameterElement also removes the parameter's binding and
                    // every room's value. That is why the values were read into held2 beforehand.
                    ICollection<ElementId> removed = doc.Delete(existing.Id);
                    if (removed == null || removed.Count == 0)
                        { t.RollBack(); return prefix + "Revit не удалил прежний параметр. Проект не изменён."; }

                    // The definition inserted is the one from the AlraDex file, so the new
                    // parameter keeps the same GUID. It is looked up by that GUID just below.
                    if (!doc.ParameterBindings.Insert(source, app.Create.NewInstanceBinding(RoomsOnly(app, category))))
                        { t.RollBack(); return prefix + "Revit отказал в добавлении к помещениям. Проект не изменён."; }

                    SharedParameterElement created = SharedParameterElement.Lookup(doc, source.GUID);
                    InternalDefinition createdDef = created == null ? null : created.GetDefinition();
                    if (createdDef == null) { t.RollBack(); return prefix + "Revit не добавил параметр. Проект не изменён."; }
                    // Varying between groups must be allowed before the values are written back.
                    // Otherwise grouped rooms could not hold differing values.
                    try { if (!createdDef.VariesAcrossGroups) createdDef.SetAllowVaryBetweenGroups(doc, true); }
                    catch (Exception ex) { t.RollBack(); return prefix + VaryRefusal(ex) + " Проект не изменён."; }

                    int lost = 0;
                    foreach (var item in held2)
                    {
                        Element e = doc.GetElement(item.Key);
                        Parameter p = e == null ? null : e.get_Parameter(source.GUID);
                        // Values are written straight with Set(double), without Writable. The
                        // rooms were already checked for locks before the transaction began. A
                        // double that is not accepted counts as lost.
                        if (p == null || p.IsReadOnly || !p.Set(item.Value)) lost++;
                    }
                    // Even one lost value rolls everything back, so a room never ends up with an
                    // emptied parameter.
                    if (lost > 0)
                        { t.RollBack(); return prefix + "не вернулись значения помещений: " + lost + ". Проект не изменён."; }

                    string why;
                    if (!AlraDex.Core.ApiContext.Commit(t, out why))
                        return prefix + AlraDex.Core.ApiContext.RolledBack("Revit отменил правку, проект не изменён.", why);
                    return null;
                }
                catch (Exception ex)
                {
                    // An exception can come after the transaction has already ended, for example
                    // from inside Commit. Rolling back only when it is still open avoids a second
                    // failure that would hide the first.
                    try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { /* the failure is reported below */ }
                    return prefix + AlraDex.Core.RevitErrors.Explain(ex) + " Проект не изменён.";
                }
            }
        }

        private static bool NumberOf(Parameter parameter, out double value)
        {
            value = 0;
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Integer: value = parameter.AsInteger(); return true;
                    case StorageType.Double: value = parameter.AsDouble(); return true;
                    case StorageType.String: return TryParseNumber(parameter.AsString(), out value);
                    default: return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// One write operation's record of its refusals, so a denial is reported once and not
        /// once for every room it would have gone into.
        /// </summary>
        /// <remarks>
        /// Held weakly against the operation's result, so each operation starts a fresh log.
        /// Whether an element is blocked is asked once per element.
        /// </remarks>
        private sealed class WriteLog
        {
            public int Lines;
            public int Hidden;
            public readonly Dictionary<ElementId, string> Blocked = new Dictionary<ElementId, string>();
            public readonly HashSet<string> Once = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            public int TailIndex = -1;
        }

        /// <summary>
        /// The AlraDex shared parameters file, written to a temp copy and opened in Revit; the
        /// user's own file is put back and the temp copy deleted afterwards.
        /// </summary>
        private sealed class AlraDexFile : IDisposable
        {
            private readonly Autodesk.Revit.ApplicationServices.Application _app;
            private readonly List<string> _failures;
            private string _previous;
            private string _path;
            private bool _switched;

            public bool Ready { get; private set; }
            public Dictionary<Guid, ExternalDefinition> Definitions { get; }
                = new Dictionary<Guid, ExternalDefinition>();

            public AlraDexFile(Autodesk.Revit.ApplicationServices.Application app, List<string> failures)
            {
                _app = app;
                _failures = failures;
                try { Open(); }
                catch (Exception ex)
                {
                    Ready = false;
                    _failures.Add("Файл общих параметров AlraDex не открылся: " + AlraDex.Core.RevitErrors.Explain(ex));
                }
            }

            private void Open()
            {
                // An unset path is stored as empty text, so Restore writes back an empty path
                // rather than null.
                _previous = _app.SharedParametersFilename ?? string.Empty;
                // A unique file name for each use, so two operations at once cannot overwrite each
                // other's copy.
                _path = Path.Combine(Path.GetTempPath(), "AlraDex-shared-parameters-"
                    + Guid.NewGuid().ToString("N") + ".txt");
                try { SharedParamFile.WriteAlraDex(_path, false); }
                catch (Exception ex)
                {
                    _failures.Add("Не удалось подготовить файл общих параметров AlraDex: "
                        + AlraDex.Core.RevitErrors.ExplainFile(_path, ex));
                    return;
                }
                // The switch flag is set before the assignment. If the assignment throws, Restore
                // still tries to put back the previous file.
                _switched = true;
                _app.SharedParametersFilename = _path;

                var file = _app.OpenSharedParameterFile();
                if (file == null) { _failures.Add("Revit не открыл файл общих параметров AlraDex."); return; }
                foreach (DefinitionGroup group in file.Groups)
                    foreach (Definition definition in group.Definitions)
                    {
                        var external = definition as ExternalDefinition;
                        // When two groups hold the same GUID, the first one found is kept.
                        if (external == null || Definitions.ContainsKey(external.GUID)) continue;
                        Definitions[external.GUID] = external;
                    }
                // An empty file counts as not ready, and the callers stop before any transaction.
                Ready = Definitions.Count > 0;
                if (!Ready) _failures.Add("Revit не нашёл параметров в файле общих параметров AlraDex.");
            }

            public void Dispose()
            {
                // Restore comes before Delete, so Revit never stays pointed at the copy while the
                // user's file could be put back.
                if (_switched) Restore();
                Delete();
            }

            /// <summary>
            /// Put back whichever shared parameters file the user had selected in Revit, and say
            /// what to do when that cannot be done.
            /// </summary>
            private void Restore()
            {
                try
                {
                    _app.SharedParametersFilename = _previous;
                }
                catch (Exception ex)
                {
                    string why = AlraDex.Core.RevitErrors.Explain(ex);
                    _failures.Add(string.IsNullOrWhiteSpace(_previous)
                        ? "В Revit не был выбран файл общих параметров, а вернуть это не удалось ("
                          + why + "). Сейчас в Revit указан временный файл AlraDex, его уже нет. "
                          + "Когда понадобится файл общих параметров, выберите его: "
                          + "вкладка «Управление», «Общие параметры»."
                        : "Не удалось вернуть в Revit ваш файл общих параметров (" + why + "). "
                          + "Сейчас в Revit указан временный файл AlraDex, его уже нет. "
                          + "Выберите свой файл заново: вкладка «Управление», «Общие параметры». "
                          + "Ваш файл: " + _previous);
                }
            }

            private void Delete()
            {
                if (string.IsNullOrEmpty(_path)) return;
                // A failed delete is ignored. The copy lives in the temp folder under a unique
                // name.
                try { if (File.Exists(_path)) File.Delete(_path); } catch { /* temp file, nothing to lose */ }
            }
        }
    }
}
