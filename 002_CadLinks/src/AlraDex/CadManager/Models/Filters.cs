namespace AlraDex.CadManager.Models
{
    /// <summary>Фильтр списка по месту вставки: все, на виде (у вставки есть вид-владелец) или в модели.</summary>
    public enum OwnershipFilter
    {
        All,
        OnView,
        InModel
    }

    /// <summary>Фильтр списка по виду вставки: все, связь или импорт.</summary>
    public enum TypeFilter
    {
        All,
        Link,
        Import
    }
}
