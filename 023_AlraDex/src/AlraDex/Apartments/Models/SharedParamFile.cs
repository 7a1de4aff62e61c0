using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Строка файла общих параметров: у параметра GUID, имя, тип величины и группа.
    /// </summary>
    public class SharedParamEntry
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }

        /// <summary>Тип вместе с видом величины, например «TEXT» или «AREA».</summary>
        public string DataType { get; set; }

        /// <summary>Имя группы, как оно показано в окне общих параметров.</summary>
        public string GroupName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Файл общих параметров ревита: строки полей через знак табуляции,
    /// строка-заголовок со звёздочкой, строки-комментарии со знаком решётки.
    /// Читается и пишется без ревита, только текст, поэтому считается и
    /// проверяется без него.
    /// </summary>
    public static class SharedParamFile
    {
        /// <summary>Стандартная строка-заголовок с табуляцией вместо запятой.</summary>
        public const string ParamHeader =
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE";

        /// <summary>Группа, в которую AlraDex кладёт свой набор.</summary>
        public const string AlraDexGroup = "AlraDex Квартирография";

        /// <summary>
        /// Кодировка файла: UTF-16 с меткой порядка байт.
        /// </summary>
        public static Encoding FileEncoding => Encoding.Unicode;

        /// <summary>
        /// Разбор строк файла: колонки берутся по строке-заголовку.
        /// </summary>
        public static List<SharedParamEntry> Parse(IEnumerable<string> lines)
        {
            var rows = new List<SharedParamEntry>();
            if (lines == null)
                return rows;

            var groups = new Dictionary<string, string>(StringComparer.Ordinal);
            var columns = Columns(ParamHeader.Split('\t'));

            foreach (var raw in lines)
            {
                if (string.IsNullOrEmpty(raw))
                    continue;

                var line = raw.TrimEnd('\r', '\n');
                if (line.Length == 0 || line[0] == '#')
                    continue;

                var cells = line.Split('\t');
                switch (cells[0])
                {
                    case "GROUP":
                        if (cells.Length < 3)
                            continue;
                        groups[cells[1].Trim()] = cells[2];
                        break;

                    case "*PARAM":
                        columns = Columns(cells);
                        break;

                    case "PARAM":
                    {
                        if (!Guid.TryParse(Cell(cells, columns, "GUID"), out var guid))
                            continue;

                        groups.TryGetValue(Cell(cells, columns, "GROUP").Trim(), out var group);

                        rows.Add(new SharedParamEntry
                        {
                            Guid = guid,
                            Name = Cell(cells, columns, "NAME"),
                            DataType = Cell(cells, columns, "DATATYPE"),
                            GroupName = group ?? string.Empty,
                            Description = Cell(cells, columns, "DESCRIPTION")
                        });
                        break;
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Текст файла по своим правилам: строка-заголовок со звёздочкой,
        /// у каждой строки полный набор колонок.
        /// </summary>
        public static string Format(IEnumerable<SharedParamEntry> rows, IEnumerable<string> comments)
        {
            var list = (rows ?? Enumerable.Empty<SharedParamEntry>()).ToList();
            var sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.").Append("\r\n");
            sb.Append("# Do not edit manually.").Append("\r\n");
            foreach (var c in comments ?? Enumerable.Empty<string>())
                sb.Append("# ").Append(Clean(c)).Append("\r\n");
            sb.Append("*META\tVERSION\tMINVERSION").Append("\r\n");
            sb.Append("META\t2\t1").Append("\r\n");
            sb.Append("*GROUP\tID\tNAME").Append("\r\n");

            // Номера групп заново с единицы.
            var ids = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var r in list)
            {
                var name = r.GroupName ?? string.Empty;
                if (!ids.ContainsKey(name))
                {
                    ids[name] = ids.Count + 1;
                    sb.Append("GROUP\t").Append(ids[name].ToString(CultureInfo.InvariantCulture))
                      .Append('\t').Append(Clean(name)).Append("\r\n");
                }
            }

            sb.Append(ParamHeader).Append("\r\n");
            foreach (var r in list)
            {
                sb.Append("PARAM")
                  .Append('\t').Append(r.Guid.ToString("D"))
                  .Append('\t').Append(Clean(r.Name))
                  .Append('\t').Append(Clean(r.DataType))
                  .Append('\t') // DATACATEGORY: категории проекта, не нужны
                  .Append('\t').Append(ids[r.GroupName ?? string.Empty].ToString(CultureInfo.InvariantCulture))
                  .Append("\t1") // VISIBLE
                  .Append('\t').Append(Clean(r.Description))
                  .Append("\t1") // USERMODIFIABLE
                  .Append("\t0") // HIDEWHENNOVALUE
                  .Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>Свои GUID, имена и типы данных параметров.</summary>
        public static List<SharedParamEntry> AlraDexRows()
            => Ordered().Select(def => new SharedParamEntry
            {
                Guid = def.Guid,
                Name = def.Name,
                DataType = def.SharedDataType,
                GroupName = AlraDexGroup,
                Description = def.Description
            }).ToList();

        /// <summary>Весь файл AlraDex по своим правилам.</summary>
        public static string AlraDex(bool withNotes)
            => Format(AlraDexRows(), withNotes ? Notes() : null);

        /// <summary>Сохранение файла AlraDex в кодировке ревита с меткой порядка байт.</summary>
        public static void WriteAlraDex(string path, bool withNotes)
            => File.WriteAllText(path, AlraDex(withNotes), FileEncoding);

        static List<ParamDef> Ordered()
            => ApartmentParams.All
                .Select((def, index) => new { def, index })
                .OrderBy(x => x.def.Group)
                .ThenBy(x => x.index)
                .Select(x => x.def)
                .ToList();

        static List<string> Notes()
        {
            var notes = new List<string>();
            notes.AddRange(Wrap("Параметры квартирографии AlraDex для категории «Помещения», параметры экземпляра.", 96));
            notes.AddRange(Wrap("Строки переносятся в файл общих параметров компании без изменений: строка GROUP в список групп, строки PARAM в список параметров. Тогда в проектах это те же параметры, что добавляет AlraDex, и спецификации с ними работают в любом проекте.", 96));
            notes.AddRange(Wrap("Если группа с номером 1 в вашем файле уже есть, дайте группе AlraDex свободный номер и поставьте его в столбце GROUP у строк PARAM.", 96));

            var names = Ordered();
            var groups = new[] { ParamGroup.Main, ParamGroup.Extra, ParamGroup.PerLevel };
            foreach (var group in groups)
            {
                var items = names
                    .Where(d => d.Group == group)
                    .Select(d => d.Name)
                    .ToList();
                if (items.Count == 0)
                    continue;

                var tokens = new List<string> { new ParamDef { Group = group }.GroupTitle + ":" };
                for (var i = 0; i < items.Count; i++)
                {
                    var last = i == items.Count - 1;
                    tokens.Add(items[i] + (last ? (items[i].EndsWith(".", StringComparison.Ordinal) ? string.Empty : ".") : ","));
                }
                notes.AddRange(WrapTokens(tokens, 96));
            }

            return notes;
        }

        static IEnumerable<string> Wrap(string text, int width)
            => WrapTokens(text.Split(' '), width);

        static IEnumerable<string> WrapTokens(IEnumerable<string> tokens, int width)
        {
            var line = new StringBuilder();
            foreach (var token in tokens)
            {
                if (line.Length > 0 && line.Length + 1 + token.Length > width)
                {
                    yield return line.ToString();
                    line.Clear();
                }
                if (line.Length > 0)
                    line.Append(' ');
                line.Append(token);
            }
            if (line.Length > 0)
                yield return line.ToString();
        }

        static Dictionary<string, int> Columns(string[] header)
        {
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < header.Length; i++)
            {
                var name = header[i].Trim();
                if (name.Length > 0 && !columns.ContainsKey(name))
                    columns[name] = i;
            }
            return columns;
        }

        static string Cell(string[] cells, Dictionary<string, int> columns, string name)
        {
            if (!columns.TryGetValue(name, out var index) || index >= cells.Length)
                return string.Empty;
            return cells[index] ?? string.Empty;
        }

        /// <summary>Поле в одну строку без знаков, которыми держится формат.</summary>
        static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            return value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
