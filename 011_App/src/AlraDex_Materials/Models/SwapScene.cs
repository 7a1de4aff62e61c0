namespace AlraDex_Materials.Models
{
    /// <summary>The scenes of the material swap picture (MaterialSwapScheme.Scene).</summary>
    public enum SwapScene
    {
        /// <summary>Nothing picked.</summary>
        Empty,
        /// <summary>Nothing picked while only unused materials are listed.</summary>
        OnlyUnused,
        /// <summary>The purge button is hovered.</summary>
        Purge,
        /// <summary>A material without uses is picked.</summary>
        Idle,
        /// <summary>A used material is picked and no replacement can be made.</summary>
        Where,
        /// <summary>A used material and its replacement are picked.</summary>
        Swap,
    }

    /// <summary>The names of the swap picture's properties, as bindings and the dependency properties use them.</summary>
    public static class Param
    {
        public const string Uses = "Uses";
        public const string CanReplace = "CanReplace";
        public const string UnusedCount = "UnusedCount";
        public const string OnlyUnused = "OnlyUnused";
        public const string PurgeHover = "PurgeHover";
        public const string Note = "Note";
    }
}
