/*
 * Clears a room's writable parameters so they can be filled again: text parameters become an empty
 * string and numeric ones become zero. UpdateRoomParameters walks every definition in
 * ParamRegistry.All and maps each key to a parameter name through settings. It drops keys by flag,
 * by the Kept set and by the mapped name, and writes through RoomParameterUtils, which also
 * records to progress. The two private helpers act only as filters.
 */
using ApartmentCalc;
using ApartmentImport;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments;
using AlraDex.Apartments.Models;

namespace ApartmentRooms;

/// <summary>
/// Скидає значення записуваних параметрів приміщення (текстові — порожній рядок,
/// числові — 0), окрім ручних параметрів і вбудованих параметрів Revit.
/// </summary>
public static class ParameterSyncer
{
    /// <summary>
    /// Keys that are never reset; they are checked by key here and again by mapped name in
    /// IsPersonnelOwnedParameter.
    /// </summary>
    private static readonly HashSet<string> Kept = new(StringComparer.Ordinal)
    {
        LocalizedText.Messages.ApartmentNumber(),
        LocalizedText.Messages.ApartmentType(),
        LocalizedText.Messages.ApartmentKey(),
        LocalizedText.Messages.FloorOverride(),
        LocalizedText.Messages.CustomCode(),
        LocalizedText.Messages.CustomLabel(),
        LocalizedText.Messages.CustomNote(),
    };

    public static int UpdateRoomParameters(
        Room? room,
        ApartmentsSettings settings,
        ChangeReport progress,
        bool overwriteNonDefaultNames,
        bool movesBounds)
    {
        if (room == null || settings == null)
            return 0;

        // Rooms that carry a value under the apartment-key parameter are left entirely untouched
        // and report zero changes.
        if (ApartmentBuilder.RoomHasKey(room, settings.ParamName(LocalizedText.Messages.ApartmentKey())))
            return 0;

        // Read once before the loop; when set, the Floor parameter keeps its value.
        bool hasFloorOverride = RoomParameterUtils.GetParameterFlag(room, settings.ParamName(LocalizedText.Messages.FloorOverride()));
        int updated = 0;
        // Several keys may map to one parameter name, so each name is written at most once; blank
        // mapped names are skipped.
        var written = new HashSet<string>(StringComparer.Ordinal);

        foreach (var def in ParamRegistry.All)
        {
            if (Kept.Contains(def.Key))
                continue;
            if (def.Key == LocalizedText.Messages.ApartmentName() && !overwriteNonDefaultNames)
                continue;
            if (def.Key == LocalizedText.Messages.Geometry() && !movesBounds)
                continue;
            if (def.Key == LocalizedText.Messages.Floor() && hasFloorOverride)
                continue;

            string paramName = settings.ParamName(def.Key);
            if (string.IsNullOrWhiteSpace(paramName) || !written.Add(paramName))
                continue;
            // Catches a non-kept key whose mapped name equals a kept parameter's name, compared
            // ignoring case.
            if (IsPersonnelOwnedParameter(settings, paramName))
                continue;

            Parameter param = room.LookupParameter(paramName);
            if (param == null || param.IsReadOnly || HasBuiltInDefinition(param))
                continue;

            bool changed;
            // Any storage type other than String gets 0.0.
            if (param.StorageType == StorageType.String)
                changed = RoomParameterUtils.TrySetText(room, paramName, string.Empty, progress);
            else
                changed = RoomParameterUtils.TrySetNumber(room, paramName, 0.0, false, progress);

            if (changed)
                updated++;
        }

        // Counts only writes that reported a change; every skipped or unchanged parameter adds
        // nothing.
        return updated;
    }

    private static bool IsPersonnelOwnedParameter(ApartmentsSettings settings, string paramName)
    {
        foreach (string key in Kept)
        {
            if (string.Equals(settings.ParamName(key), paramName,
                    StringComparison.CurrentCultureIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool HasBuiltInDefinition(Parameter param)
    {
        return param.Definition is InternalDefinition id
            && id.BuiltInParameter != BuiltInParameter.INVALID;
    }
}
