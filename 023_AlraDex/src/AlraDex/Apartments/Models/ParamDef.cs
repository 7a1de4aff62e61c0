/*
 * Describes one parameter of a shared parameter file and turns its kind and group into the labels
 * shown to the user and the data type string written to that file. KindTitle keeps Number and
 * Integer apart, while TypeTitle and SharedDataType merge both into the currency type. The group
 * text explains which parameters are required, optional or per-level. Copy gives an independent
 * instance for editing, since every property is a value type, an enum, a Guid or an immutable
 * string.
 */
using System;

namespace AlraDex.Apartments.Models
{
    /// <summary>Параметр общего файла параметров.</summary>
    public class ParamDef
    {
        public ParamGroup Group { get; set; }
        public string Key { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        /// <summary>Имя из прежней версии.</summary>
        public string OldName { get; set; }
        public ParamKind Kind { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Short label for the kind. Any kind without its own case, text included, falls to the
        /// default text label.
        /// </summary>
        public string KindTitle
        {
            get
            {
                switch (Kind)
                {
                    case ParamKind.Area: return "площадь";
                    case ParamKind.Number: return "число";
                    case ParamKind.Integer: return "целое";
                    case ParamKind.YesNo: return "да/нет";
                    default: return "текст";
                }
            }
        }

        /// <summary>
        /// Label of the data type as the user will see it. Number and Integer both read as the
        /// currency unit, to match SharedDataType below.
        /// </summary>
        public string TypeTitle
        {
            get
            {
                switch (Kind)
                {
                    case ParamKind.Area: return "площадь";
                    case ParamKind.Number:
                    case ParamKind.Integer: return "денежная единица";
                    case ParamKind.YesNo: return "да/нет";
                    default: return "текст";
                }
            }
        }

        /// <summary>Тип данных для общего файла параметров.</summary>
        public string SharedDataType
        {
            // Number and Integer both map to CURRENCY, so a real number and an integer get the
            // same stored type. Any kind without its own case becomes TEXT.
            get
            {
                switch (Kind)
                {
                    case ParamKind.Area: return "AREA";
                    case ParamKind.Number:
                    case ParamKind.Integer: return "CURRENCY";
                    case ParamKind.YesNo: return "YESNO";
                    default: return "TEXT";
                }
            }
        }

        /// <summary>
        /// Every group other than Extra and PerLevel is titled as the main group.
        /// </summary>
        public string GroupTitle
        {
            get
            {
                switch (Group)
                {
                    case ParamGroup.Extra: return "Дополнительные";
                    case ParamGroup.PerLevel: return "По уровням квартиры";
                    default: return "Основные";
                }
            }
        }

        /// <summary>
        /// Explanatory text per group. Extra values are skipped while the parameter is absent.
        /// PerLevel values equal the main ones for a single-level apartment. Main parameters are
        /// required, and numbers are created as currency.
        /// </summary>
        public string GroupHint
        {
            get
            {
                switch (Group)
                {
                    case ParamGroup.Extra:
                        return "Заполняются, только если есть у помещений. Пока параметра нет, "
                            + "операции пропускают это значение.";
                    case ParamGroup.PerLevel:
                        return "Суммы по каждому уровню многоуровневой квартиры: помещение "
                            + "получает значения своего уровня. У одноуровневой квартиры они "
                            + "совпадают с основными. Тип данных берите тот же, что у "
                            + "основных параметров. Создаются только с галочкой "
                            + "«и параметры по уровням».";
                    default:
                        return "Обязательные: без них квартиры не собираются и не считаются. "
                            + "Числа создаются типом «Денежная единица», чтобы помещения в "
                            + "группах получали разные значения.";
                }
            }
        }

        /// <summary>
        /// A shallow MemberwiseClone is enough here: no property holds a mutable reference, so
        /// editing the copy leaves the original unchanged.
        /// </summary>
        public ParamDef Copy()
        {
            return (ParamDef)MemberwiseClone();
        }

        public override string ToString() { return Name; }
    }
}
