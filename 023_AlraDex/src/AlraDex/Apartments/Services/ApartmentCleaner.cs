/*
 * Resets the plugin's own parameters on one room and returns how many were actually cleared. Clear
 * walks every definition in ApartmentParams.All and skips several kinds of entry: the service keys
 * in Kept, the id and apartment number unless the caller asks for them, and the factor when the
 * room marks it as entered manually. It blanks string parameters and zeroes the rest through
 * ParamService, which records outcomes in the shared OperationResult. A null room, null settings
 * or a locked room returns 0 without touching anything.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using System.Collections.Generic;

namespace AlraDex.Apartments.Services
{
    // Очистка параметров плагина в помещении
    public static class ApartmentCleaner
    {
        public static int Clear(Room room, ApartmentsSettings settings, OperationResult result,
            bool withId, bool withNumber)
        {
            if (room == null || settings == null)
                return 0;
            // Закреплённое помещение не очищается
            if (AssemblyService.IsLocked(room, settings.ParamName("locked")))
                return 0;

            var manual = ParamService.IsYes(room, settings.ParamName("factorManual"));
            int cleared = 0;

            // Several keys can resolve to the same parameter name. handled makes each name written
            // at most once, and IsKeptName also skips a name that any kept key resolves to, so a
            // shared name is never cleared under another role.
            var handled = new HashSet<string>();
            foreach (ParamDef def in ApartmentParams.All)
            {
                if (Kept.Contains(def.Key))
                    continue;
                if (def.Key == "id" && !withId)
                    continue;
                if (def.Key == "apartmentNumber" && !withNumber)
                    continue;
                // Руками введённая доля не очищается
                if (def.Key == "factor" && manual)
                    continue;
                string name = settings.ParamName(def.Key);
                // Две роли одного параметра — одна запись
                if (string.IsNullOrWhiteSpace(name) || !handled.Add(name) || IsKeptName(settings, name))
                    continue;

                var parameter = room.LookupParameter(name);
                // Встроенные и доступные только для чтения параметры не трогаются
                if (parameter == null || parameter.IsReadOnly || IsBuiltIn(parameter))
                    continue;
                // cleared grows only when ParamService reports a successful write, so a failed
                // write is not counted.
                if (parameter.StorageType == StorageType.String
                    ? ParamService.Set(room, name, string.Empty, result)
                    : ParamService.SetNumber(room, name, 0, false, result))
                    cleared++;
            }
            return cleared;
        }

        static bool IsKeptName(ApartmentsSettings settings, string name)
        {
            foreach (string key in Kept)
            {
                // The comparison ignores case under the current culture, so a kept name configured
                // with different letter case still blocks clearing.
                if (System.StringComparer.CurrentCultureIgnoreCase.Equals(settings.ParamName(key), name))
                    return true;
            }
            return false;
        }

        static bool IsBuiltIn(Parameter parameter)
        {
            var definition = parameter.Definition as InternalDefinition;
            // A parameter counts as built-in only when its definition is an InternalDefinition
            // that maps to a real BuiltInParameter. INVALID and non-internal definitions count as
            // not built-in.
            return definition != null && definition.BuiltInParameter != BuiltInParameter.INVALID;
        }

        // Служебные параметры, которые очистка не трогает
        static readonly HashSet<string> Kept = new HashSet<string>
        {
            "purpose", "mezzanine", "locked", "factorManual", "building", "section", "levelCount"
        };
    }
}
