/*
 * Immutable level record holding an elevation in millimetres, a name (null becomes empty), and
 * story and view flags.
 */
namespace LevelEditing
{
    public sealed class LevelInfo
    {
        public LevelInfo(double mm, string name, bool story, bool isView)
        { Mm = mm; Name = name ?? string.Empty; Story = story; IsView = isView; }
        public double Mm { get; }
        public string Name { get; }
        public bool Story { get; }
        public bool IsView { get; }
    }
}
