using System.Collections.Generic;
using App.Text;

namespace App.Ribbon;

/// <summary>
/// Resolves created and demolished phase filter indices for the project phase export
/// (0 = first project phase).
/// </summary>
public static class PhaseFilterBuilder
{
    /// <summary>
    /// Value that preserves the previous created or demolished phase index.
    /// </summary>
    public const int Keep = -2;

    /// <summary>
    /// Value that clears a phase filter index.
    /// </summary>
    public const int None = -1;

    /// <summary>
    /// Resolves the effective export filter from optional created and demolished phase indices.
    /// </summary>
    /// <param name="phaseNames">
    /// Project phase names, indexed by phase index.
    /// </param>
    /// <param name="currentCreated">
    /// Current created filter, used when <paramref name="requestedCreated"/> is <see cref="Keep"/>.
    /// </param>
    /// <param name="currentDemolished">
    /// Current demolished filter, used when <paramref name="requestedDemolished"/> is <see cref="Keep"/>.
    /// </param>
    /// <param name="requestedCreated">
    /// Requested created filter. <see cref="Keep"/> leaves the current value.
    /// </param>
    /// <param name="requestedDemolished">
    /// Requested demolished filter. <see cref="Keep"/> leaves the current value.
    /// </param>
    /// <returns>Resolution outcome and effective filter values.</returns>
    public static PhaseFilterResult Evaluate(
        IList<string>? phaseNames,
        int currentCreated,
        int currentDemolished,
        int requestedCreated,
        int requestedDemolished)
    {
        int effectiveCreated = requestedCreated == Keep ? currentCreated : requestedCreated;
        int effectiveDemolished = requestedDemolished == Keep ? currentDemolished : requestedDemolished;

        // A negative index on either side, including None, means that filter is unset, so there is
        // no conflict. For example, created 3 with demolished 1 is skipped.
        if (effectiveCreated >= 0 &&
            effectiveDemolished >= 0 &&
            effectiveDemolished < effectiveCreated)
        {
            // The wording depends on whether the demolished index was requested or kept from the
            // current value.
            string created = requestedDemolished == Keep
                ? TextResources.StringResource145() + GetPhaseName(phaseNames, effectiveDemolished) +
                  TextResources.StringResource146() + GetPhaseName(phaseNames, effectiveCreated) +
                  TextResources.StringResource93()
                : TextResources.StringResource143() + GetPhaseName(phaseNames, effectiveDemolished) +
                  TextResources.StringResource144() + GetPhaseName(phaseNames, effectiveCreated) +
                  TextResources.StringResource93();
            // Only Skip and Reason are set, so the other fields keep their defaults and should not
            // be applied.
            return new PhaseFilterResult
            {
                Skip = true,
                Reason = created
            };
        }

        // DemolishFirst holds only when both filters are requested and the old demolished index
        // lies before the new created one. For example, current demolished 1 with requested
        // created 3 and demolished 5 gives true.
        return new PhaseFilterResult
        {
            Created = effectiveCreated,
            Demolished = effectiveDemolished,
            SetCreated = requestedCreated != Keep,
            SetDemolished = requestedDemolished != Keep,
            DemolishFirst = requestedCreated != Keep &&
                            requestedDemolished != Keep &&
                            currentDemolished >= 0 &&
                            currentDemolished < effectiveCreated
        };
    }

    /// <summary>
    /// Whether both indices are set and the demolished index lies before the created index.
    /// </summary>
    /// <param name="created">Created phase index, or <see cref="None"/>.</param>
    /// <param name="demolished">Demolished phase index, or <see cref="None"/>.</param>
    /// <returns>True when both indices are set and demolished is less than created.</returns>
    public static bool IsValidRange(int created, int demolished)
    {
        return created >= 0 && demolished >= 0 && demolished < created;
    }

    private static string GetPhaseName(IList<string>? phaseNames, int index)
    {
        // A missing, out-of-range or empty name falls back to a 1-based label, so index 2 shows as
        // 3.
        if (phaseNames == null || index < 0 || index >= phaseNames.Count || string.IsNullOrEmpty(phaseNames[index]))
        {
            return TextResources.StringResource147() + (index + 1);
        }

        return phaseNames[index];
    }
}
