/*
 * Lists the orderings for arranging items, each with Russian text in a Description attribute.
 */
using System.ComponentModel;

namespace ParamsCore
{
    public enum ArrangeOrder
    {
        [Description("Слева-направо")]
        LeftToRight,

        [Description("Снизу-вверх")]
        BottomToTop,

        [Description("По высоте")]
        ByHeight,

        [Description("По имени")]
        ByName
    }
}
