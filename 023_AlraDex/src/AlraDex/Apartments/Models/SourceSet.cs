using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Apartments.Core;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Набор исходных данных: матрица помещений, типы квартир, типовые этажи и таблицы
    /// классификации. SourceStore хранит список наборов через XmlSerializer.
    /// </summary>
    [XmlType("SourceSet")]
    public class SourceSet
    {
        public string Name { get; set; } = string.Empty;

        public List<MatrixRow> Matrix { get; set; } = new List<MatrixRow>();

        public List<ApartmentTypeRow> Types { get; set; } = new List<ApartmentTypeRow>();

        public List<TypicalFloorRow> Floors { get; set; } = new List<TypicalFloorRow>();

        public List<ClassificationTable> Tables { get; set; } = new List<ClassificationTable>();

        /// <summary>Которая площадь квартиры сравнивается с границами типов.</summary>
        public AreaPickKind TypeArea { get; set; } = AreaPickKind.Total;

        public SourceSet Copy()
        {
            return new SourceSet
            {
                Name = Name,
                Matrix = Matrix.Where(r => r != null).Select(r => r.Copy()).ToList(),
                Types = Types.Where(r => r != null).Select(r => r.Copy()).ToList(),
                Floors = Floors.Where(r => r != null).Select(r => r.Copy()).ToList(),
                Tables = Tables.Where(t => t != null).Select(t => t.Clone()).ToList(),
                TypeArea = TypeArea
            };
        }

        /// <summary>Набор первого запуска: пустые таблицы под именем по умолчанию.</summary>
        public static SourceSet Default()
        {
            return new SourceSet { Name = "Основной" };
        }

        public override string ToString() => Name;
    }

    /// <summary>Строка матрицы помещений: имя, назначение, вид, коэффициент, отделка и порядок.</summary>
    [XmlType("MatrixRow")]
    public class MatrixRow
    {
        public string Name { get; set; } = string.Empty;

        public string Purpose { get; set; } = string.Empty;

        public RoomKind Kind { get; set; } = RoomKind.Living;

        public double Factor { get; set; } = 1.0;

        public double FinishMm { get; set; }

        public int Priority { get; set; } = 100;

        public MatrixRow Copy() => (MatrixRow)MemberwiseClone();

        public override string ToString() => Name;
    }

    /// <summary>Пара уровней: этаж и типовой этаж, с которого он берёт значения.</summary>
    [XmlType("TypicalFloorRow")]
    public class TypicalFloorRow
    {
        public string Level { get; set; } = string.Empty;

        public string Typical { get; set; } = string.Empty;

        public TypicalFloorRow Copy() => new TypicalFloorRow { Level = Level, Typical = Typical };

        public override string ToString() => Level + " → " + Typical;
    }

    /// <summary>Сопоставление колонок листа при импорте: лист, первая строка данных, колонки по полям.</summary>
    public class SourceImportMapping
    {
        public string Sheet { get; set; } = string.Empty;

        public int StartRow { get; set; }

        public List<int> Columns { get; set; } = new List<int>();
    }

    /// <summary>Правило фильтра помещений: параметр, условие и значение.</summary>
    public class RoomFilterRule
    {
        public string ParameterName { get; set; } = string.Empty;

        public FilterOp Op { get; set; }

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>Помещение, с которого начинается нумерация группы.</summary>
    public class NumberingStartRoom
    {
        public string GroupKey { get; set; } = string.Empty;

        public string RoomUniqueId { get; set; } = string.Empty;
    }

    /// <summary>Один ключ связки параметров: имя и было ли оно изменено в окне.</summary>
    public class ParamMapEntry
    {
        public string Key { get; set; } = string.Empty;

        public string Name { get; set; }

        public bool Edited { get; set; }
    }
}
