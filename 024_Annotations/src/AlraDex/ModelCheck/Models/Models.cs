/*
 * Holds the data the model checks pass around. CheckInfo keeps a static table with the button and
 * text details of each check. CheckIssue is one result row that carries element ids. CheckResult
 * collects the rows of one run together with totals. The check service fills a CheckResult, and
 * DuplicateRemover later reads RemovableCount and Ids from its rows.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlraDex.ModelCheck.Models {
    /// <summary>Одна проблема под одну кнопку: подпись, заголовок вкладки, подсказка и объяснение.</summary>
    public class CheckInfo {
        /// <summary>
        /// Key that Get matches against when looking up an entry.
        /// </summary>
        public CheckKind Kind;
        /// <summary>Многострочная подпись кнопки: `\n` ставит перенос.</summary>
        public string ButtonText;
        public string Title;
        public string ToolTip;
        public string LongDescription;
        public string EmptyText;

        /// <summary>
        /// Four entries, one per check kind shown. Their order matters because Get falls back to
        /// the first entry, the warnings check.
        /// </summary>
        public static readonly CheckInfo[] All = {
            new CheckInfo {
                Kind = CheckKind.Warnings, ButtonText = "Предупре-\nждения", Title = "Предупреждения Revit",
                ToolTip = "Накопленные в документе предупреждения с переходом к элементам",
                LongDescription = "Список предупреждений документа, сгруппированный по тексту: видно, сколько раз повторяется одна и та же проблема и какие элементы в неё попали. Кнопка строки показывает элементы в модели.",
                EmptyText = "Предупреждений в документе нет, так и должно быть."
            },
            new CheckInfo {
                Kind = CheckKind.Duplicates, ButtonText = "Дубли-\nкаты", Title = "Дубликаты элементов",
                ToolTip = "Одинаковые элементы, стоящие на одном месте",
                LongDescription = "Ищет элементы одного типоразмера, совпадающие по положению: обычно это следы копирования и вставки. Перекрытия, потолки и крыши сравниваются по габариту. Лишние можно удалить прямо из списка: в каждой группе остаётся один элемент. Элементы из вариантов проектирования пропускаются: там совпадение законно.",
                EmptyText = "Дубликатов не нашлось."
            },
            new CheckInfo {
                Kind = CheckKind.Mirrored, ButtonText = "Зеркальные\nсемейства", Title = "Отзеркаленные семейства",
                ToolTip = "Экземпляры семейств, вставленные зеркально",
                LongDescription = "Отзеркаленные окна и двери считаются в спецификациях как обычные, а открываются в другую сторону, на стройке это переделка. Список показывает все зеркальные экземпляры с разбивкой по категориям.",
                EmptyText = "Отзеркаленных экземпляров не нашлось."
            },
            new CheckInfo {
                Kind = CheckKind.NoMark, ButtonText = "Элементы\nбез марок", Title = "Элементы без марок",
                ToolTip = "Элементы модели с пустым параметром «Марка»",
                LongDescription = "Ищет элементы, у которых есть параметр «Марка», но он не заполнен: такие элементы выпадают из спецификаций и ведомостей. Разбивка по категориям, переход к элементам, выгрузка списка.",
                EmptyText = "Элементы без марок не нашлись."
            }
        };

        /// <summary>
        /// Linear search that returns the first entry with a matching Kind. An unknown kind never
        /// yields null: it gets All[0], the warnings entry.
        /// </summary>
        public static CheckInfo Get(CheckKind kind) {
            foreach (var info in All) if (info.Kind == kind) return info;
            return All[0];
        }
    }

    /// <summary>
    /// Одна строка результата. Элементы хранятся списком id.
    /// </summary>
    public class CheckIssue {
        /// <summary>
        /// Short label of the row. For warnings it is built from the participating elements, and
        /// for the other checks from the first element.
        /// </summary>
        public string Title;
        public string Detail;
        /// <summary>
        /// Text the rows are grouped under. It is the warning text for warnings and the category
        /// name for the other checks.
        /// </summary>
        public string Group;
        public string Category;
        /// <summary>Сколько элементов из группы можно удалить как лишние (у дубля – на единицу меньше числа участников).</summary>
        public int RemovableCount;
        /// <summary>Форма места, по которой совпали элементы группы.</summary>
        public DuplicateShape Shape;
        /// <summary>
        /// Starts as an empty list so callers can read Count without a null check. The warnings
        /// check replaces it with its own filtered list.
        /// </summary>
        public List<ElementId> Ids = new List<ElementId>();
    }

    public class CheckResult {
        /// <summary>
        /// Copied from the kind the service ran, so the result records its own check.
        /// </summary>
        public CheckKind Kind;
        /// <summary>Проблемных элементов всего; может отличаться от <see cref="Issues"/>.Count.</summary>
        public int ElementCount;
        /// <summary>Сколько экземпляров просмотрено: чтобы отличить «проверено 500, норма» от «ничего не нашлось».</summary>
        public int Scanned;
        /// <summary>
        /// For warnings there is one row per warning, for duplicates one per group, and otherwise
        /// one per element.
        /// </summary>
        public List<CheckIssue> Issues = new List<CheckIssue>();
    }
}
