/*
 * Declares four check outcomes, with None as the default value zero.
 */
namespace ExportCore
{
    public enum CheckStatus
    {
        None,
        Good,
        Warn,
        Bad
    }
}
