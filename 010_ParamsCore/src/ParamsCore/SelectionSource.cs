/*
 * Lists where elements come from: the whole selection, or categories on this view or in the model.
 */
using System.ComponentModel;

namespace ParamsCore
{
    public enum SelectionSource
    {
        [Description("Весь выбор")]
        Selection,
        
        [Description("Категории на данном виде")]
        CategoryOnView,
        
        [Description("Категории в модели")]
        CategoryInModel
    }
}
