/*
 * Holds what a filter does on its settings source, reduced to what the sample sketch can show,
 * alongside the plain row and result types of the hidden-elements list. FilterCatalog.Look fills a
 * FilterLook. Changes, Hides and Plain derive the sketch state from it, and Note turns it and the
 * hovered button into tooltip text.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace AlraDex.ViewFilters.Services
{
    public sealed class FilterLook
    {
        public SampleShape Shape { get; set; }
        /// <summary>Есть вид, с которого берутся настройки фильтра.</summary>
        public bool HasSource { get; set; }
        public string SourceName { get; set; }
        public bool SourceIsTemplate { get; set; }
        /// <summary>Цвет линии; <c>null</c>, если он не переопределён.</summary>
        public Brush Line { get; set; }
        /// <summary>Переопределена толщина линии: она задаётся номером пера, не
        /// цветом.</summary>
        public bool Thick { get; set; }
        /// <summary>Переопределён образец линии: линия рисуется штрихом.</summary>
        public bool Dashed { get; set; }
        public SampleFill Fill { get; set; }
        /// <summary>
        /// The colour of the fill, or null when the pattern colour is not overridden.
        /// </summary>
        public Brush FillBrush { get; set; }
        public bool Halftone { get; set; }
        /// <summary>
        /// Already clamped to 0..100 by FilterCatalog.Look.
        /// </summary>
        public int Transparency { get; set; }
        /// <summary>
        /// Defaults to true, so a look without a source reads as enabled and visible.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>Включена видимость. При <c>false</c> элементы пропадают вовсе.</summary>
        public bool Visible { get; set; } = true;

        /// <summary>Фильтр что-то переопределяет: линию, заливку, полутон или
        /// прозрачность.</summary>
        public bool Changes { get { return Line != null || Thick || Dashed || Fill != SampleFill.None || Halftone || Transparency > 0; } }
        /// <summary>
        /// Hides only when a source exists and the filter there is enabled with visibility off; a
        /// disabled filter hides nothing.
        /// </summary>
        public bool Hides { get { return HasSource && Enabled && !Visible; } }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is plain with no source, when disabled, or
        /// when visible with no override. For example, a source that is enabled but not visible
        /// gives false.
        /// </summary>
        public bool Plain { get { return !HasSource || !Enabled || Visible && !Changes; } }
        /// <summary>Замороженная кисть заданного цвета.</summary>
        public static Brush Paint(byte red, byte green, byte blue)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            // Freezing makes the brush read-only, so it can be shared and used from any thread.
            brush.Freeze();
            return brush;
        }
        /// <summary>Поясняет в подсказке словами, что станет с элементами под
        /// наведённой кнопкой или откуда возьмутся настройки фильтра.</summary>
        public static string Note(FilterLook look, SampleHover hover)
        {
            if (look == null) return "Фильтр не выбран.";
            // Hover text takes priority over any source text.
            if (hover == SampleHover.Apply) return "На отмеченных видах элементы станут как справа.";
            if (hover == SampleHover.Remove) return "На отмеченных видах элементы станут как слева.";
            if (!look.HasSource) return "На видах фильтр встанет без переопределений.";
            string origin = "Настройки возьмутся с " + (look.SourceIsTemplate ? "шаблона" : "вида") + " «" + look.SourceName + "»";
            if (!look.Enabled) return origin + ", там фильтр выключен.";
            if (!look.Visible) return origin + ": фильтр скроет элементы.";
            if (!look.Changes) return origin + ", переопределений там нет.";
            return origin + ".";
        }
    }
    public class HiddenRow
    {
        public Autodesk.Revit.DB.ElementId Id { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public bool Annotation { get; set; }
        /// <summary>
        /// For example, Category "Walls" and Name "W1" give "Walls · W1", while an empty category
        /// shows just the name.
        /// </summary>
        public string Display { get { return (string.IsNullOrEmpty(Category) ? string.Empty : Category + " · ") + Name; } }
        public override string ToString() { return Display; }
        public static int Order(HiddenRow first, HiddenRow second)
        {
            return ListOrder.Compare(first.Category, first.Name, second.Category, second.Name);
        }
    }
    public class HiddenOpResult
    {
        public List<string> Failures { get; private set; }
        public int Done { get; set; }
        public int Skipped { get; set; }
        /// <summary>
        /// Failures starts as an empty list and is never null.
        /// </summary>
        public HiddenOpResult() { Failures = new List<string>(); }
    }
}
