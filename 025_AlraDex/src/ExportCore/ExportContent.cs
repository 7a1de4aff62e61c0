/*
 * Declares five kinds of export content, numbered zero to four in order.
 */
namespace ExportCore
{
    public enum ExportContent
    {
        File,
        Warnings,
        Coordinates,
        Families,
        Matrix
    }
}
