/*
 * String constants for part attribute names and for status values, giving one shared spelling to
 * any code that reads or writes these attributes.
 */
namespace ClearanceSizing
{
    public static class PartAttributeNames
    {
        /// <summary>
        /// Every attribute name joins the same prefix to a Cyrillic field word.
        /// </summary>
        public const string Width = "TELRETIA_Ширина";
        public const string Height = "TELRETIA_Высота";
        public const string Diameter = "TELRETIA_Диаметр";
        public const string Depth = "TELRETIA_Глубина";
        public const string Status = "TELRETIA_Статус";
        public const string Section = "TELRETIA_Раздел";
        public const string Author = "TELRETIA_Автор";
        public const string Comment = "TELRETIA_Комментарий";
        public const string Key = "TELRETIA_Ключ";

        /// <summary>
        /// Plain status words with no prefix.
        /// </summary>
        public const string StatusNew = "Новое";
        public const string StatusApproved = "Согласовано";
        public const string StatusRejected = "Отклонено";
        public const string StatusChanged = "Изменено";
        public const string StatusCut = "Вырезано";
    }
}
