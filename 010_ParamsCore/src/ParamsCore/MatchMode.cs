/*
 * Lists text matching modes (plain text, mask, regular expression), each with a Russian
 * Description.
 */
using System.ComponentModel;

namespace ParamsCore
{
    public enum MatchMode
    {
        [Description("Искать текст")]
        Text,
        [Description("Искать по маске")]
        Mask,
        [Description("Искать расширенным способом (Regex)")]
        Regex
    }
}
