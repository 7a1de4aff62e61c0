/*
 * Three export scopes; Sheet, value zero, is the default value.
 */
namespace Export.Core
{
    public enum ExportScope
    {
        Sheet,
        TitleBlock,
        Project
    }
}
