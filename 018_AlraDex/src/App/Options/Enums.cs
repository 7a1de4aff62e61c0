/*
 * Declares three enums whose members take implicit values numbered from zero in declaration order.
 */
namespace App.Options
{
    public enum StepKind
    {
        Cleanup,
        Phase,
        Join
    }

    public enum ContentKind
    {
        Drawings,
        Views,
        Filters,
        Templates,
        Groups
    }

    public enum MembershipAction
    {
        /// <summary>
        /// None, being zero, is the default value of an unassigned MembershipAction.
        /// </summary>
        None,
        Join,
        Unjoin
    }
}
