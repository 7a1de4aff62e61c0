/*
 * Holds an operation's outcome, which counts as Ok exactly when Error is null, so Failure results
 * are never Ok.
 */
namespace ClashReporting
{
    public sealed class OperationResult
    {
        public string? Error { get; internal set; }

        public string? BadPath { get; internal set; }

        public int Written { get; internal set; }

        public bool Ok => Error == null;

        public static OperationResult Failure(string error)
        {
            return new OperationResult { Error = error };
        }
    }
}
