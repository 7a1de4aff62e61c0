/*
 * Declares three model file formats, with Rvt as the default value zero.
 */
namespace ExportCore
{
    public enum ModelFormat
    {
        Rvt,
        Nwc,
        Ifc
    }
}
