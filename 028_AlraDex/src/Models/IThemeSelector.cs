/*
 * A named selector whose Pick returns an H for a given g.
 */
namespace Models {
    public interface IThemeSelector {
        string Name { get; }
        H Pick(g context);
    }
}
