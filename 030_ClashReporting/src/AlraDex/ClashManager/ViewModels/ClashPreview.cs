/*
 * Works out which clash row the panel scheme describes and the caption under it. Hover outranks
 * focus: Hover stores the row and action under the cursor, Focus stores the selected row, and Item
 * chooses between them, checking the focused row against the rows the shown callback returns at
 * that moment. Both setters end in Refresh. Refresh moves the PropertyChanged subscription to the
 * row Item now gives and raises notifications for all five public properties. Settings are fetched
 * on every read, so margin and caption text follow them once Refresh runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using AlraDex.ClashManager.Models;
using ClashState = ClashReporting.ClashState;

namespace AlraDex.ClashManager.ViewModels;

/// <summary>
/// Текущая схема панели управления: строка, для которой показывают схему, и действие,
/// над кнопкой которого находится курсор. Наведение важнее фокуса: без наведения
/// показывается строка в фокусе, а если её нет на экране — первая видимая.
/// </summary>
public sealed class ClashPreview : INotifyPropertyChanged
{
    /// <summary>
    /// Called again on every read of Item, so a changed filter counts from the next read on.
    /// </summary>
    private readonly Func<IEnumerable<ClashItemViewModel>> _shown;
    /// <summary>
    /// May return null; MarginText and Caption both allow for that.
    /// </summary>
    private readonly Func<ClashManagerSettings> _settings;
    private ClashItemViewModel _focused;
    private ClashItemViewModel _hovered;
    /// <summary>
    /// The one row whose PropertyChanged is subscribed; Refresh keeps it equal to Item.
    /// </summary>
    private ClashItemViewModel _watched;
    private ClashAction _action;

    public ClashPreview(Func<IEnumerable<ClashItemViewModel>> shown, Func<ClashManagerSettings> settings)
    {
        _shown = shown;
        _settings = settings;
    }

    public ClashItemViewModel Item
    {
        get
        {
            // A hovered row wins even when it is not in the shown list.
            if (_hovered != null) return _hovered;

            // Фокус мог уйти с экрана (смена фильтра или состояния) — показываем первую
            // видимую коллизию.
            var rows = _shown().ToList();
            // Example: the focused row is filtered out and three rows remain, so Item gives the
            // first of them; an empty list gives null.
            return _focused != null && rows.Contains(_focused) ? _focused : rows.FirstOrDefault();
        }
    }

    public bool HasItem
    {
        get { return Item != null; }
    }

    public ClashAction Action
    {
        // With no row this reads None, even if a hover left Show or Find stored in _action.
        get { return Item == null ? ClashAction.None : _action; }
    }

    /// <summary>Зазор 3D-бокса коллизии, в миллиметрах.</summary>
    public string MarginText
    {
        get
        {
            var s = _settings();

            // Missing settings give 0. Math.Round rounds a midpoint to even, so 2.5 becomes "2".
            // Invariant culture keeps the text the same under any UI culture.
            return Math.Round(s?.BoxMarginMm ?? 0)
                .ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Подпись под схемой: состояние выбранной коллизии или описание действия под курсором.
    /// </summary>
    public string Caption
    {
        get
        {
            var item = Item;
            var s = _settings();
            // IsGone(true) feeds goneA and IsGone(false) feeds goneB. A null item gives a null
            // state and both flags false. Missing settings count as HideOthers on.
            return CaptionOf(item?.State, item?.IsGone(true) == true, item?.IsGone(false) == true,
                Action, s == null || s.HideOthers);
        }
    }

    /// <summary>Текст подписи по состоянию коллизии и действию.</summary>
    public static string CaptionOf(
        ClashState? state, bool goneA, bool goneB, ClashAction action, bool hideOthers)
    {
        // A null state means there is no row, so this text wins over any action.
        if (state == null)
        {
            return "Коллизий в списке нет: загрузите отчёт.";
        }

        // An action under the cursor outranks the gone flags and the state, so the caption
        // describes the button.
        switch (action)
        {
            case ClashAction.Show:
                return "«Показать»: оба элемента выделятся на текущем виде, вид не меняется.";

            case ClashAction.Find:
                return hideOthers
                    ? "«Найти»: свой 3D-вид подрежется боксом с запасом, остальные элементы в боксе скроются."
                    : "«Найти»: свой 3D-вид подрежется боксом с запасом, остальные элементы в боксе останутся.";
        }

        // Missing elements are checked before the state, so a fixed clash with a missing element
        // reports the missing element.
        if (goneA && goneB)
        {
            return "Обоих элементов нет в модели: «Найти» подрежет вид по точке из отчёта.";
        }

        if (goneA || goneB)
        {
            return "Одного элемента нет в модели: он на схеме призраком.";
        }

        switch (state.Value)
        {
            case ClashState.InWork:
                return "В работе: один из элементов собираются сдвинуть.";

            case ClashState.Fixed:
                return "Исправлена: элементы разошлись, пересечения нет.";

            case ClashState.NotClash:
                return "Не коллизия: пересечение допустимо, его оставляют.";

            // Active and any other state value end up here.
            default:
                return "Активная: элементы пересекаются, оранжевое место пересечения.";
        }
    }

    /// <summary>Задаёт строку в фокусе схемы.</summary>
    public void Focus(ClashItemViewModel row)
    {
        // Focusing the same row again raises no notifications.
        if (ReferenceEquals(_focused, row)) return;
        _focused = row;
        Refresh();
    }

    public void Hover(ClashItemViewModel row, ClashAction action)
    {
        // Action None clears the hover and ignores row, so Item falls back to the focused row.
        _hovered = action == ClashAction.None ? null : row;
        _action = action;
        Refresh();
    }

    public void Refresh()
    {
        var item = Item;
        // The old row is unsubscribed before the new one is, so a row that leaves the preview
        // stops raising caption updates.
        if (!ReferenceEquals(item, _watched))
        {
            if (_watched != null) _watched.PropertyChanged -= Watched_PropertyChanged;
            _watched = item;
            if (_watched != null) _watched.PropertyChanged += Watched_PropertyChanged;
        }

        OnChanged(nameof(Item));
        OnChanged(nameof(HasItem));
        OnChanged(nameof(Action));
        OnChanged(nameof(MarginText));
        OnChanged(nameof(Caption));
    }

    private void Watched_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A change on the watched row may alter its state or gone flags, and Caption is the only
        // property here that reads those.
        OnChanged(nameof(Caption));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnChanged(string name)
    {
        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
    }
}
