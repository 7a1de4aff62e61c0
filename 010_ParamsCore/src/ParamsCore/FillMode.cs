/*
 * Lists the ways values can be filled, each with Russian text in a Description attribute.
 */
using System.ComponentModel;

namespace ParamsCore
{
    public enum FillMode 
    {
        [Description("Просуммировать")]
        Sum,
        [Description("Копировать")]
        Copy,
        [Description("Заменить")]
        Replace,
        [Description("Номерация")]
        Numbering
    }
}
