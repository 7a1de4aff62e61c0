/*
 * Six static factories, each building a fresh MascotArt whose Scene comes from its own
 * string-table entry; nothing is cached or shared, so the methods can be called in any order and
 * any number of times.
 */
using Resources;
using AlraDex.Core.Views;

namespace App.GridDimensioning
{
    /// <summary>
    /// The plug-in's own mascot drawings, each made from its scene text.
    /// </summary>
    public static class MascotArts
    {
        /// <summary>
        /// Each call returns a new object, so a caller may change its properties without touching
        /// another caller's drawing.
        /// </summary>
        public static MascotArt CreateDefaultMascot()
        {
            return new MascotArt { Scene = StringTable.GetString77() };
        }

        public static MascotArt CreateAltMascot()
        {
            return new MascotArt { Scene = StringTable.GetString78() };
        }

        public static MascotArt CreateSecondMascot()
        {
            return new MascotArt { Scene = StringTable.GetString79() };
        }

        public static MascotArt CreateThirdMascot()
        {
            return new MascotArt { Scene = StringTable.GetString80() };
        }

        public static MascotArt CreateFourthMascot()
        {
            return new MascotArt { Scene = StringTable.GetString81() };
        }

        /// <summary>
        /// Like the others, only the string entry read for Scene differs.
        /// </summary>
        public static MascotArt CreateLastMascot()
        {
            return new MascotArt { Scene = StringTable.GetString82() };
        }
    }
}
