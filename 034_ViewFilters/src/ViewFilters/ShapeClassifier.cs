/*
 * Maps a filter's first category id to one of four element kinds: a fixed set of ids gives Wall,
 * Linear or Slab, and any other id gives Family.
 */
namespace ViewFilters
{
  /// <summary>
  /// Picks the kind of element a filter is about from a category id.
  /// </summary>
  public static class ShapeClassifier
  {
    public static ElementCategory ToShapeKind(long? categoryId)
    {
      // A filter without categories counts as Wall.
      if (!categoryId.HasValue)
        return ElementCategory.Wall;

      switch (categoryId.Value)
      {
        case -2000011L:
          return ElementCategory.Wall;

        case -2008132L:
        case -2008130L:
        case -2008050L:
        case -2008044L:
        case -2008020L:
        case -2008000L:
        case -2001320L:
        case -2000126L:
          return ElementCategory.Linear;

        case -2003600L:
        case -2003200L:
        case -2000160L:
        case -2000038L:
        case -2000035L:
        case -2000032L:
          return ElementCategory.Slab;

        default:
          return ElementCategory.Family;
      }
    }
  }
}
