namespace AlraDex.Graphics.Views
{
    /// <summary>Как рисуются на схеме элементы категории (см. <see cref="CategoryShapes.Of"/>).</summary>
    public enum CategoryShape
    {
        Other,
        Walls,
        Slabs,
        Lines,
        Families
    }

    /// <summary>Какой сброс показывает схема раскраски; None прячет его.</summary>
    public enum ResetPreview
    {
        None,
        Category,
        View
    }
}
