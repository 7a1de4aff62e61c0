// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.AddWarning(new FailureMessage(text, failing) { AdditionalElements = ... })` puts a
// warning among those `Document.GetWarnings()` returns.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A warning the document keeps: its text and the elements it names.</summary>
    public class FailureMessage
    {
        /// <summary>Host-side set-up: the kind of the warning.</summary>
        public FailureDefinitionId DefinitionId { get; set; }

        public FailureDefinitionId GetFailureDefinitionId() => DefinitionId;

        private readonly string _description;
        private readonly List<ElementId> _failing;

        public FailureMessage(string description, params ElementId[] failing)
        {
            _description = description;
            _failing = new List<ElementId>(failing);
        }

        /// <summary>Host-side set-up: the other elements the warning names.</summary>
        public List<ElementId> AdditionalElements { get; set; } = new List<ElementId>();

        public string GetDescriptionText() => _description;

        public ICollection<ElementId> GetFailingElements() => _failing;

        public ICollection<ElementId> GetAdditionalElements() => AdditionalElements;
    }

    public partial class Document
    {
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();

        /// <summary>Host-side set-up: a warning the document keeps.</summary>
        public void AddWarning(FailureMessage warning) => _warnings.Add(warning);

        public IList<FailureMessage> GetWarnings() => new List<FailureMessage>(_warnings);
    }
}
