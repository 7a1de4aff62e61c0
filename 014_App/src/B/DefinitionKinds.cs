using Autodesk.Revit.DB;

namespace B
{
    /// <summary>What kind of value a parameter definition holds (App.Cells' ProjectParameters asks).</summary>
    public static class DefinitionKinds
    {
        /// <summary>A text definition.</summary>
        public static bool IsText(Definition definition)
        {
            return Is(definition, SpecTypeId.String.Text);
        }

        /// <summary>An integer definition.</summary>
        public static bool IsInteger(Definition definition)
        {
            return Is(definition, SpecTypeId.Int.Integer);
        }

        // A data type that cannot be read is no kind at all.
        private static bool Is(Definition definition, ForgeTypeId kind)
        {
            try { return definition != null && definition.GetDataType() == kind; }
            catch { return false; }
        }
    }
}
