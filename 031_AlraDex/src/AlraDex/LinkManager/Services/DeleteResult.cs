namespace AlraDex.LinkManager.Services
{
    /// <summary>Итоги пакетного удаления связей из проекта.</summary>
    public class DeleteResult
    {
        /// <summary>Связей удалено.</summary>
        public int Deleted;
        /// <summary>Связей, которые не удалились.</summary>
        public int Failed;
        /// <summary>Хотя бы одна связь не удалилась из-за закрытого рабочего набора.</summary>
        public bool AnyClosedWorksetFailed;
        /// <summary>Текст ошибки.</summary>
        public string Error;
    }
}
