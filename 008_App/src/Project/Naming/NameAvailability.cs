/*
 * Lists three availability outcomes; Absent is zero, so it is the default value.
 */
namespace Project.Naming {
    public enum NameAvailability {
        Absent,
        InProject,
        NameTaken,
    }
}
