/*
 * Declares two storage places, with Server as zero and the default.
 */
namespace ExportCore
{
    public enum StorageLocation
    {
        Server,
        Local
    }
}
