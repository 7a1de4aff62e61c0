/*
 * Lists two sources: Selection, implicitly 0, and Categories, implicitly 1.
 */
namespace AlraDex.Worksets.Services {

public enum MoveSource {
    Selection,
    Categories
}

}
