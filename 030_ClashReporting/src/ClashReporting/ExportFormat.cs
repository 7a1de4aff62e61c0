/*
 * Lists the two export formats, Xml and Telretia, as plain integer-backed values.
 */
using System.Security.Policy;

namespace ClashReporting
{
    public enum ExportFormat
    {
        Xml,
        Telretia
    }
}
