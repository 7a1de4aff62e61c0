namespace AlraDex.Openings.Commands
{
    public static class ResultScenes
    {
        /// <summary>
        /// Each call returns a new instance, so a caller may change Scene without affecting others.
        /// </summary>
        public static AlraDex.Core.Views.MascotArt CopyApproved() => new AlraDex.Core.Views.MascotArt {Scene = "move_agreed"};
        public static AlraDex.Core.Views.MascotArt CutOpenings() => new AlraDex.Core.Views.MascotArt {Scene = "cut_openings"};
    }
}
