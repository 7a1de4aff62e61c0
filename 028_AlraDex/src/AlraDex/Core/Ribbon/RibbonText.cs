using System;
using System.Collections;
using System.Linq;

namespace AlraDex.Core.Ribbon
{
    //Подписи из заглавий с переносами в одну строку: переносы строк становятся пробелами,
    //мягкие переносы и переносы слов дефисом убираются.
    public static class RibbonText
    {
        /// <summary>
        /// Worked: "Room-\nlist" gives "Roomlist", "Room-\nBIM" gives "Room-BIM", "a\r\n\nb" gives
        /// "a b"; null or empty gives an empty string.
        /// </summary>
        public static string OneLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // CRLF and lone CR become '\n' first so the hyphen check sees one kind of break; soft
            // hyphens are dropped outright.
            var unwrap = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\u00AD", string.Empty);
            var builder = new System.Text.StringBuilder(unwrap.Length);
            for (int i = 0; i < unwrap.Length; i++)
            {
                char c = unwrap[i];
                if (c == '-' && i + 1 < unwrap.Length && unwrap[i + 1] == '\n')
                {
                    //Перенос составного слова дефисом остаётся дефисом; дефис
                    //перед строчной буквой почти наверняка перенос длинного слова, он убирается
                    if (i + 2 >= unwrap.Length || !char.IsLower(unwrap[i + 2]))
                    {
                        builder.Append(c);
                    }
                    // Skips the '\n' as well, so this break adds no space.
                    i++;
                    continue;
                }
                if (c == '\n')
                {
                    builder.Append(' ');
                    continue;
                }
                builder.Append(c);
            }
            var result = builder.ToString().Trim();
            // Repeats until no double space remains, so runs of any length shrink to one.
            while (result.Contains("  "))
            {
                result = result.Replace("  ", " ");
            }
            return result;
        }
    }

    //После построения ленты у пунктов, чей текст на кнопке перенесён, заголовок
    //всплывающей подсказки пишется одной строкой. Доступ к Text, ToolTip и Items идёт
    //по имени свойства через AdRibbon.Prop.
    public static class RibbonTitles
    {
        //Разворачивает перенесённые заголовки в списке пунктов, рекурсивно по Items,
        //возвращает число изменённых.
        public static int Unwrap(IEnumerable items)
        {
            int changed = 0;
            if (items == null)
            {
                return changed;
            }
            // Children under Items are visited whether or not the item itself changed.
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }
                try
                {
                    if (UnwrapOne(item))
                    {
                        changed++;
                    }
                }
                catch
                {
                }
                if (AdRibbon.Prop(item, "Items") is IEnumerable stack)
                {
                    changed += Unwrap(stack);
                }
            }
            return changed;
        }

        private static bool UnwrapOne(object item)
        {
            if (!(AdRibbon.Prop(item, "Text") is string text) || string.IsNullOrEmpty(text))
            {
                return false;
            }
            //Только переносы строк и мягкие переносы; '-' внутри одной строки переносом не считается.
            if (!text.Contains("\n") && !text.Contains("\r") && !text.Contains("\u00AD"))
            {
                return false;
            }
            var tip = AdRibbon.Prop(item, "ToolTip");
            if (tip == null)
            {
                return false;
            }
            // Title is found by reflection on the tooltip's runtime type; a tooltip without a
            // writable string Title is left alone.
            var prop = tip.GetType().GetProperty("Title");
            if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(string))
            {
                return false;
            }
            var display = RibbonText.OneLine(text);
            var cur = prop.GetValue(tip, null) as string;
            if (!string.Equals(cur, display))
            {
                prop.SetValue(tip, display, null);
            }
            // True for any wrapped item with a writable string Title, even if Title already
            // matched, so the count is of wrapped items found rather than of writes.
            return true;
        }
    }
}
