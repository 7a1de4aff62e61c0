/*
 * Maps an apartment's flags to a single state and gives the localized title and description for
 * each state. ResolveState picks the state, and GetStateTitle and GetStateDescription turn it into
 * text from StringTable.
 */
using App.Localization;
using AlraDex.Apartments.Models;

namespace Apartments.Core
{
    /// <summary>
    /// Выбор состояния квартиры и его текстов: заголовка и описания.
    /// </summary>
    public static class ApartmentStates
    {
        /// <summary>
        /// Состояние по признакам в порядке приоритета: расхождение, нет матрицы, устарела, вручную, заблокирована.
        /// </summary>
        public static ApartmentState ResolveState(bool conflict, bool noMatrix, bool stale, bool manual, bool locked)
        {
            // The checks run in fixed priority and the first true flag wins: conflict and stale
            // both true give Conflict, and all flags false give Ok. Reordering these ifs changes
            // which state an apartment with several flags shows.
            if (conflict)
            {
                return ApartmentState.Conflict;
            }
            if (noMatrix)
            {
                return ApartmentState.NoMatrix;
            }
            if (stale)
            {
                return ApartmentState.Stale;
            }
            if (manual)
            {
                return ApartmentState.Manual;
            }
            if (locked)
            {
                return ApartmentState.Locked;
            }
            return ApartmentState.Ok;
        }

        public static string GetStateTitle(ApartmentState state)
        {
            // Any state not listed here, Ok included, falls to the default and gets the Ok title.
            switch (state)
            {
                case ApartmentState.Conflict:
                    return StringTable.StateConflictTitle();
                case ApartmentState.NoMatrix:
                    return StringTable.StateNoMatrixTitle();
                case ApartmentState.Stale:
                    return StringTable.StateStaleTitle();
                case ApartmentState.Manual:
                    return StringTable.StateManualTitle();
                case ApartmentState.Locked:
                    return StringTable.StateLockedTitle();
                default:
                    return StringTable.StateOkTitle();
            }
        }

        public static string GetStateDescription(ApartmentState state)
        {
            // Holds the same cases as GetStateTitle so that a state's title and description match.
            // A state listed in only one of the two switches would show Ok text in the other.
            switch (state)
            {
                case ApartmentState.Conflict:
                    return StringTable.StateConflictDescription();
                case ApartmentState.NoMatrix:
                    return StringTable.StateNoMatrixDescription();
                case ApartmentState.Stale:
                    return StringTable.StateStaleDescription();
                case ApartmentState.Manual:
                    return StringTable.StateManualDescription();
                case ApartmentState.Locked:
                    return StringTable.StateLockedDescription();
                default:
                    return StringTable.StateOkDescription();
            }
        }
    }
}
