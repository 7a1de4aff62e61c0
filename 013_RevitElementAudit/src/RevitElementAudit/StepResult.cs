/*
 * Immutable outcome of an access check: the chosen step and optional refusal text, which defaults
 * to null.
 */
namespace RevitElementAudit
{
    public sealed class StepResult
    {
        public ConflictChoice Step { get; }
        public string Refusal { get; }

        public StepResult(ConflictChoice step, string refusal = null)
        {
            Step = step;
            Refusal = refusal;
        }
    }
}
