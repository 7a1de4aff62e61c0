using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Маска имени вида квартиры: текст и параметры помещений в фигурных скобках, например
    /// «Квартира {Номер квартиры}». Пустая маска даёт значение ID квартиры.
    /// </summary>
    public static class ViewNameMask
    {
        /// <summary>Знаки, которых Revit не принимает в имени вида.</summary>
        private static readonly char[] Forbidden = "\\:{}[]|;<>?`~".ToCharArray();

        /// <summary>Ошибка маски или null, если маска годна.</summary>
        public static string Validate(string mask)
        {
            int depth = 0;
            var name = new StringBuilder();
            foreach (char c in mask ?? string.Empty)
            {
                if (c == '{')
                {
                    if (depth > 0) return "Скобка «{» внутри имени параметра.";
                    depth = 1;
                    name.Clear();
                }
                else if (c == '}')
                {
                    if (depth == 0) return "Лишняя закрывающая скобка «}».";
                    if (name.ToString().Trim().Length == 0) return "Пустое имя параметра в скобках.";
                    depth = 0;
                }
                else if (depth > 0) name.Append(c);
                else if (Array.IndexOf(Forbidden, c) >= 0) return "Знак «" + c + "» недопустим в имени вида.";
            }
            return depth > 0 ? "Не закрыта скобка «{»." : null;
        }

        /// <summary>Имена параметров маски по порядку, без повторов.</summary>
        public static List<string> Parameters(string mask)
        {
            var names = new List<string>();
            if (Validate(mask) != null) return names;
            foreach (Part part in Parts(mask).Where(p => p.IsParameter))
                if (!names.Contains(part.Text, StringComparer.Ordinal)) names.Add(part.Text);
            return names;
        }

        /// <summary>Вставляет параметр в позицию каретки; after — позиция сразу после него.</summary>
        public static string Insert(string mask, int caret, string parameter, out int after)
        {
            mask = mask ?? string.Empty;
            caret = Math.Max(0, Math.Min(mask.Length, caret));
            string pill = "{" + (parameter ?? string.Empty).Trim() + "}";
            after = caret + pill.Length;
            return mask.Substring(0, caret) + pill + mask.Substring(caret);
        }

        /// <summary>Имя вида: текст маски и значения параметров; недопустимые знаки значений убираются.</summary>
        public static string Build(string mask, string value, Func<string, string> parameterValue)
        {
            if (string.IsNullOrWhiteSpace(mask) || Validate(mask) != null) return Safe(value);
            var name = new StringBuilder();
            foreach (Part part in Parts(mask))
                name.Append(part.IsParameter ? Safe(parameterValue(part.Text)) : part.Text);
            return name.ToString().Trim();
        }

        /// <summary>Текст без знаков, которых Revit не принимает в имени вида.</summary>
        public static string Safe(string text)
        {
            return new string((text ?? string.Empty).Where(c => Array.IndexOf(Forbidden, c) < 0).ToArray()).Trim();
        }

        private struct Part
        {
            public string Text;
            public bool IsParameter;
        }

        private static IEnumerable<Part> Parts(string mask)
        {
            int at = 0;
            while (at < mask.Length)
            {
                int open = mask.IndexOf('{', at);
                if (open < 0) { yield return new Part { Text = mask.Substring(at) }; yield break; }
                if (open > at) yield return new Part { Text = mask.Substring(at, open - at) };
                int close = mask.IndexOf('}', open);
                yield return new Part { Text = mask.Substring(open + 1, close - open - 1).Trim(), IsParameter = true };
                at = close + 1;
            }
        }
    }
}
