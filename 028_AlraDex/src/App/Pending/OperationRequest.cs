/*
 * Immutable pairing of an operation value with a read-only list of names. The internal constructor
 * means only code inside its assembly can create one.
 */
namespace App.Pending
{
    using System.Collections.Generic;
    using Operation = Common.UndoState;

    /// <summary>
    /// <c>App.Pending.OperationRequest</c>
    /// </summary>
    public sealed class OperationRequest
    {
        /// <summary>
        /// <c>App.Pending.OperationRequest</c>
        /// </summary>
        internal OperationRequest(Operation op, IReadOnlyList<string> names)
        {
            Op = op;

            // The reference is stored as given and is not checked for null.
            Names = names;
        }

        /// <summary>
        /// <c>App.Pending.OperationRequest.Op</c>
        /// </summary>
        public Operation Op { get; }

        /// <summary>
        /// <c>App.Pending.OperationRequest.Names</c>
        /// </summary>
        public IReadOnlyList<string> Names { get; }
    }
}
