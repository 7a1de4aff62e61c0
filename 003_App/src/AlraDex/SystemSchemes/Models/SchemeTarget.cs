using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using AlraDex.Core.Elements;

namespace AlraDex.SystemSchemes.Models
{
    /// <summary>Строка списка: система, значение параметра, щит или цепь, и её элементы.</summary>
    public class SchemeTarget
    {
        /// <summary>Ключ строки, с приставкой вида («s:», «v:», «p:», «c:»).</summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        /// <summary>Элементы без изоляции и футеровки.</summary>
        public int Count { get; set; }
        public List<ElementId> Ids { get; } = new List<ElementId>();
        /// <summary>Правило отбора по параметру; у щитов и цепей его нет.</summary>
        public SchemeRule Rule { get; set; }
    }

    /// <summary>Параметр и значение, по которым элементы попадают в схему.</summary>
    public class SchemeRule
    {
        public ElementId ParameterId { get; set; }
        /// <summary>Параметр — имя системы: у элемента нескольких систем в нём все имена через запятую.</summary>
        public bool IsSystemName { get; set; }
        public ParamValue Value { get; set; }
    }

    /// <summary>Значение параметра в том виде, как оно хранится, и его текст для списка.</summary>
    public class ParamValue
    {
        public StorageType Storage { get; set; }
        public string Text { get; set; }
        public int Integer { get; set; }
        public double Number { get; set; }
        public ElementId Id { get; set; }
        public string Display { get; set; }

        /// <summary>Ключ группировки: одно значение — один ключ, разные виды хранения не совпадают.</summary>
        public string Key
        {
            get
            {
                switch (Storage)
                {
                    case StorageType.String:
                        return "s:" + Text;
                    case StorageType.Integer:
                        return "i:" + Integer.ToString(CultureInfo.InvariantCulture);
                    case StorageType.Double:
                        return "d:" + Number.ToString("R", CultureInfo.InvariantCulture);
                    default:
                        return "e:" + ElementIds.Text(Id);
                }
            }
        }
    }

    /// <summary>Параметр в выборе «По параметру»: встроенный (с именем BuiltInParameter) или общий.</summary>
    public class ParameterChoice
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string BuiltInName { get; set; }
    }

    /// <summary>Итог построения: имена созданных и обновлённых видов и строки о неудачах.</summary>
    public class SchemeReport
    {
        public List<string> Created { get; } = new List<string>();
        public List<string> Updated { get; } = new List<string>();
        public List<string> Failures { get; } = new List<string>();
    }
}
