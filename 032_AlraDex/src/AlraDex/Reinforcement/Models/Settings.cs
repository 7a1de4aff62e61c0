namespace AlraDex.Reinforcement.Models
{
    /// <summary>Откуда брать колонны и стены.</summary>
    public enum RebarSource
    {
        /// <summary>Выделенные в Revit.</summary>
        Selection,

        /// <summary>Элементы из модели.</summary>
        Model
    }

    /// <summary>Что делать с колонной, на которой арматура уже есть.</summary>
    public enum RebarExisting
    {
        /// <summary>Удалить прежнюю и построить заново. Нужно для повторного запуска.</summary>
        Replace,

        /// <summary>Пропустить, не трогая существующую арматуру.</summary>
        Skip
    }

    /// <summary>Какую арматуру строить на колонне или стене.</summary>
    public enum RebarTarget
    {
        /// <summary>Линейная: продольные стержни и хомуты, для колонн и балок.</summary>
        Linear,

        /// <summary>Сетка: вдоль главной и второстепенной арматуры, для плит и стен.</summary>
        Area
    }
}
