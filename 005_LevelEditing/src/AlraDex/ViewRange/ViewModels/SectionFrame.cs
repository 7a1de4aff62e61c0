using System;
using System.Collections.Generic;
using System.Linq;
using SectionMepKind = LevelEditing.FeedSource;

namespace AlraDex.ViewRange.ViewModels;

/// <summary>Уровень на эскизе разреза: высота, имя и что это за уровень.</summary>
public sealed class SectionLevel
{
    public SectionLevel(double mm, string name, bool story, bool isView)
    {
        Mm = mm;
        Name = name ?? string.Empty;
        Story = story;
        IsView = isView;
    }

    public double Mm { get; }
    public string Name { get; }
    public bool Story { get; }

    /// <summary>Уровень вида, от него идут границы диапазона.</summary>
    public bool IsView { get; }
}

/// <summary>Этаж на эскизе разреза: пол, следующее перекрытие и проёмы. Дверь только на этаже вида.</summary>
public sealed class SectionStorey
{
    public double FloorMm { get; internal set; }
    /// <summary>null у верхнего этажа.</summary>
    public double? NextMm { get; internal set; }
    public bool IsView { get; internal set; }
    public bool HasWindow { get; internal set; }
    public bool HasDoor { get; internal set; }
    /// <summary>Секущая попала в проём этого уровня.</summary>
    public bool WindowCut { get; internal set; }
    public bool DoorCut { get; internal set; }

    /// <summary>Подоконник и перемычка этажа: 900 и 2100 над полом.</summary>
    public double SillMm => FloorMm + SectionFrame.SillMm;
    public double HeadMm => FloorMm + SectionFrame.HeadMm;

    /// <summary>Потолок на 220 ниже плиты сверху; null у верхнего этажа.</summary>
    public double? CeilingMm => NextMm.HasValue ? NextMm.Value - SectionFrame.SlabMm : (double?)null;
}

/// <summary>Труба или лоток в разрезе: в каком сечении проходит и видна ли диапазону.</summary>
public sealed class SectionMep
{
    internal SectionMep(SectionMepKind kind, double bottomMm, double topMm, Core.Views.SchemeSeen seen)
    { Kind = kind; BottomMm = bottomMm; TopMm = topMm; Seen = seen; }

    public SectionMepKind Kind { get; }

    /// <summary>Низ и верх сечения, мм над уровнем.</summary>
    public double BottomMm { get; }
    public double TopMm { get; }

    public double CenterMm => (BottomMm + TopMm) / 2;

    /// <summary>Покажет ли этот вид её в разрезе, чтобы не разъезжалось с рисунком.</summary>
    public Core.Views.SchemeSeen Seen { get; }
}

/// <summary>Эскиз разреза: что берём по высоте и где на рисунке что лежит.</summary>
public sealed class SectionFrame
{
    /// <summary>Толщина перекрытия.</summary>
    public const double SlabMm = 220;

    /// <summary>Окна, подоконник и перемычка, над полом этажа.</summary>
    public const double SillMm = 900;
    public const double HeadMm = 2100;

    /// <summary>Уровень выше этой высоты в рамку не берётся.</summary>
    public const double TallStoreyMm = 4500;

    /// <summary>Этаж ниже этих пикселей на эскизе рисуется без проёмов.</summary>
    public const double MinStoreyPixels = 40;

    /// <summary>Столько нужно над перемычкой под плитой, чтобы окно рисовалось.</summary>
    public const double MinHeadroomMm = 100;

    public const double LevelMarkPixels = 28;

    // Трубы и лоток в разрезе: отсчёт от потолка этажа вида вниз.
    public static readonly double[] PipeAxisMm = { 450, 350 };
    public static readonly double[] PipeSizeMm = { 150, 100 };
    public const double TrayGapMm = 150;
    public const double TrayHeightMm = 100;

    private SectionFrame(double minMm, double maxMm, double height, IReadOnlyList<SectionLevel> levels,
        double? top, double? cut, double? bottom, double? depth, bool ceiling)
    {
        MinMm = minMm;
        MaxMm = maxMm;
        Height = height;
        Levels = levels;
        Top = top;
        Cut = cut;
        Bottom = bottom;
        Depth = depth;
        Ceiling = ceiling;
        Storeys = BuildStoreys();
        Meps = BuildMeps();
    }

    public double MinMm { get; }
    public double MaxMm { get; }
    public double Height { get; }

    public IReadOnlyList<SectionLevel> Levels { get; }

    public double? Top { get; }
    public double? Cut { get; }
    public double? Bottom { get; }
    public double? Depth { get; }
    public bool Ceiling { get; }

    /// <summary>На плане потолка видимость по диапазону не рисуется.</summary>
    public bool ShowsSeen => !Ceiling;

    /// <summary>Этажи по уровням перекрытий; верхний остаётся, только если это этаж вида.</summary>
    public IReadOnlyList<SectionStorey> Storeys { get; }

    /// <summary>Трубы и лоток на этаже вида, только если там есть окно.</summary>
    public IReadOnlyList<SectionMep> Meps { get; }

    /// <summary>Этаж уровня вида.</summary>
    public SectionStorey ViewStorey => Storeys.FirstOrDefault(s => s.IsView);

    /// <summary>Секущая просекает стену, а не проём.</summary>
    public bool CutOnWall => Cut.HasValue && Cut.Value > MinMm && Cut.Value < MaxMm
                             && !Storeys.Any(s => s.WindowCut);

    /// <summary>
    /// Assumes MaxMm is above MinMm and Height is not zero; Fit always widens the frame by at least
    /// 1000.
    /// </summary>
    public double MmPerPixel => (MaxMm - MinMm) / Height;
    /// <summary>
    /// Y grows downward: MaxMm maps to 0 and MinMm to Height.
    /// </summary>
    public double Y(double mm) => (MaxMm - mm) / (MaxMm - MinMm) * Height;

    /// <summary>Рамка по высоте: уровень вида, перекрытие под ним, границы диапазона и уровень выше.</summary>
    public static SectionFrame Fit(IEnumerable<SectionLevel> levels, double? top, double? cut, double? bottom, double? depth, bool ceiling, double height)
    {
        var all = (levels ?? Enumerable.Empty<SectionLevel>()).OrderBy(l => l.Mm).ToList();

        // The view level (0) and the slab under it (-220) are always in frame.
        var points = new List<double> { 0, -SlabMm };
        foreach (var value in new double?[] { top, cut, bottom, depth })
        {
            if (value.HasValue) points.Add(value.Value);
        }

        // The first level above 1 mm counts as the level above; within 1 mm it is treated as the
        // view level.
        var above = all.Where(l => l.Mm > 1).Select(l => (double?)l.Mm).FirstOrDefault();
        if (above.HasValue && above.Value <= TallStoreyMm)
        {
            points.Add(above.Value);
        }
        else
        {
            points.Add(2400);
        }

        var min = points.Min();
        var max = points.Max();

        // Слишком узкую рамку раздвигаем.
        if (max - min < 100)
        {
            min -= 500;
            max += 500;
        }

        // 15% padding each side: a span of 0 to 2400 becomes -360 to 2760.
        var pad = (max - min) * 0.15;
        min -= pad;
        max += pad;

        // Над верхним уровнем оставляем место под его подпись.
        if (height > 2 * LevelMarkPixels)
        {
            var floor = LevelMarkPixels / height;
            // Pulls the top up so the highest level in frame has at least LevelMarkPixels above
            // it; five passes, since raising max can bring in another level.
            for (var i = 0; i < 5; i++)
            {
                var lo = min;
                var hi = max;
                var upper = all.Where(l => l.Mm >= lo && l.Mm <= hi).Select(l => (double?)l.Mm).LastOrDefault();
                if (!upper.HasValue || (max - upper.Value) / (max - min) >= floor - 1e-9) break;

                // Solves (max - upper) / (max - min) = floor for max with min fixed.
                max = (upper.Value - floor * min) / (1 - floor);
            }
        }

        return new SectionFrame(min, max, height, all, top, cut, bottom, depth, ceiling);
    }

    /// <summary>Как диапазон показывает сечение с этими низом и верхом.</summary>
    public static Core.Views.SchemeSeen SeenOf(double bottomMm, double topMm, double? top, double? cut, double? bottom, double? depth)
    {
        // With no cut plane, nothing is cut and the section shows whole.
        if (!cut.HasValue) return Core.Views.SchemeSeen.Hidden;

        // Секущая проходит через сечение.
        if (cut.Value > bottomMm && cut.Value < topMm) return Core.Views.SchemeSeen.Cut;

        // Выше секущей: вне верхней границы не видно.
        if (topMm > cut.Value)
        {
            // A section reaching above the cut counts as seen from below, unless it lies wholly at
            // or above the top boundary.
            return top.HasValue && bottomMm >= top.Value ? Core.Views.SchemeSeen.Hidden : Core.Views.SchemeSeen.Projection;
        }

        // Ниже секущей, но не ниже нижней границы.
        if (!bottom.HasValue || bottomMm >= bottom.Value) return Core.Views.SchemeSeen.Projection;

        // Ниже нижней границы: решает глубина проецирования.
        return topMm >= (depth ?? double.NegativeInfinity) ? Core.Views.SchemeSeen.Beyond : Core.Views.SchemeSeen.Hidden;
    }

    private IReadOnlyList<SectionMep> BuildMeps()
    {
        var meps = new List<SectionMep>();
        var view = ViewStorey;

        // Без окна и потолка на этаже вида трубы не рисуются.
        if (view == null || !view.HasWindow || !view.CeilingMm.HasValue) return meps;

        var ceiling = view.CeilingMm.Value;

        for (var i = 0; i < PipeAxisMm.Length; i++)
        {
            // Pipe centres sit 450 and 350 under the ceiling; e.g. ceiling 2780 gives a 150 pipe
            // from 2255 to 2405.
            var axis = ceiling - PipeAxisMm[i];
            var half = PipeSizeMm[i] / 2;
            var bottom = axis - half;
            var top = axis + half;
            meps.Add(new SectionMep(SectionMepKind.Pipe, bottom, top, SeenOf(bottom, top, Top, Cut, Bottom, Depth)));
        }

        // Кабельный лоток лежит на 150 ниже потолка, высотой 100.
        var trayTop = ceiling - TrayGapMm;
        meps.Add(new SectionMep(SectionMepKind.Tray, trayTop - TrayHeightMm, trayTop,
            SeenOf(trayTop - TrayHeightMm, trayTop, Top, Cut, Bottom, Depth)));

        return meps;
    }

    /// <summary>Формы имени уровня: само имя, сокращённое слово с числом и одно число.</summary>
    public static IReadOnlyList<string> NameForms(string name)
    {
        var forms = new List<string>();
        if (string.IsNullOrWhiteSpace(name)) return forms;

        name = name.Trim();
        forms.Add(name);

        var digits = System.Text.RegularExpressions.Regex.Match(name, @"\d+(?:[.,]\d+)*");
        if (!digits.Success) return forms;

        var number = digits.Value;

        // Знак перед ним входит в число: +2150 ищется как «+2150», не как «2150».
        var sign = digits.Index;
        // A sign counts only at the start or after a non-letter-or-digit, so "A-2" keeps "2" and
        // "-2" keeps "-2".
        if (sign > 0 && "+-−".IndexOf(name[sign - 1]) >= 0
            && (sign == 1 || !char.IsLetterOrDigit(name[sign - 2]))) number = name[sign - 1] + number;

        var word = System.Text.RegularExpressions.Regex.Match(name, @"^\p{L}+");
        // The word must come before the number, or the short form would reorder the name.
        if (word.Success && word.Index + word.Length <= digits.Index)
        {
            // Слово длиннее двух букв сокращается до двух с точкой: «Этаж» — «Эт.».
            var head = word.Value.Length > 2 ? word.Value.Substring(0, 2) + "." : word.Value;
            var prefixed = head + " " + number;
            if (!forms.Contains(prefixed)) forms.Add(prefixed);
        }

        if (!forms.Contains(number)) forms.Add(number);
        return forms;
    }

    /// <summary>Уровни этажей и уровень вида без повторов по высоте; на одной высоте берётся уровень вида.</summary>
    public List<SectionLevel> SlabLevels()
    {
        var map = new List<SectionLevel>();

        foreach (var level in Levels.Where(l => l.Story || l.IsView))
        {
            // Levels within 1 mm are one slab; a view level replaces the storey level there, so
            // the view storey is not lost.
            var index = map.FindIndex(r => Math.Abs(r.Mm - level.Mm) < 1.0);
            if (index < 0)
            {
                map.Add(level);
            }
            else if (level.IsView)
            {
                map[index] = level;
            }
        }

        return map.OrderBy(l => l.Mm).ToList();
    }

    /// <summary>Этажи между перекрытиями с их окнами и дверями.</summary>
    private IReadOnlyList<SectionStorey> BuildStoreys()
    {
        var slabs = SlabLevels();
        var storeys = new List<SectionStorey>();

        for (var i = 0; i < slabs.Count; i++)
        {
            var slab = slabs[i];
            double? next = i + 1 < slabs.Count ? (double?)slabs[i + 1].Mm : null;

            // Верхний уровень даёт этаж, только если это уровень вида.
            if (!next.HasValue && !slab.IsView) continue;

            var storey = new SectionStorey { FloorMm = slab.Mm, NextMm = next, IsView = slab.IsView };

            // Слишком низкий на рисунке этаж остаётся без проёмов.
            var drawn = !next.HasValue || Y(slab.Mm) - Y(next.Value) >= MinStoreyPixels;

            // The window needs MinHeadroomMm between the head and the slab above: a 3000 storey
            // gives 3000 - 220 - 2100 = 680.
            storey.HasWindow = drawn && (!next.HasValue || next.Value - SlabMm - storey.HeadMm >= MinHeadroomMm);
            storey.HasDoor = storey.IsView && storey.HasWindow;

            if (Cut.HasValue)
            {
                var cut = Cut.Value;
                // Bounds are strict, so a cut exactly at sill or head does not count as through
                // the opening.
                storey.WindowCut = storey.HasWindow && cut > storey.SillMm && cut < storey.HeadMm;
                storey.DoorCut = storey.HasDoor && cut > storey.FloorMm && cut < storey.HeadMm;
            }

            storeys.Add(storey);
        }

        return storeys;
    }
}
