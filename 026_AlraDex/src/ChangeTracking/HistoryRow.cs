using System.Collections.Generic;
using App.Localization;

namespace ChangeTracking;

/// <summary>
/// One recorded change as the history list shows it.
/// </summary>
public class HistoryRow
{
    /// <summary>
    /// An entry given without a model flag counts as coming from the open model.
    /// </summary>
    public HistoryRow(HistoryEntry entry)
        : this(entry, true)
    {
    }

    public HistoryRow(HistoryEntry entry, bool fromOpenModel)
    {
        Entry = entry;
        FromOpenModel = fromOpenModel;
    }

    /// <summary>Gets the recorded change.</summary>
    public HistoryEntry Entry { get; }

    /// <summary>Gets whether the change belongs to the model that is open.</summary>
    public bool FromOpenModel { get; }

    /// <summary>Gets when the change was recorded, formatted.</summary>
    public string When => Entry.Moment.ToString(StringTable.Text017());

    /// <summary>Gets who made the change, or a stand-in when unknown.</summary>
    public string User => string.IsNullOrEmpty(Entry.UserName) ? StringTable.Text018() : Entry.UserName;

    /// <summary>Gets the change as text.</summary>
    public string Action => Entry.ActionText;

    /// <summary>Gets the kind of change as a key.</summary>
    public string ActionKey => Entry.Action.ToString();

    /// <summary>Gets the element's category and name, or its id when neither is known.</summary>
    public string Title
    {
        get
        {
            // Empty strings count as missing, the same as null.
            var name = string.IsNullOrEmpty(Entry.ElementName) ? null : Entry.ElementName;
            var category = string.IsNullOrEmpty(Entry.Category) ? null : Entry.Category;

            if (category == null && name == null)
            {
                return StringTable.Text019() + Entry.ElementId.ToString();
            }

            if (category == null)
            {
                // name cannot be null here, because the case where both are missing has already
                // returned.
                return name!;
            }

            return name != null ? category + StringTable.Text020() + name : category;
        }
    }

    /// <summary>Gets the id, type, level, workset and operation, joined.</summary>
    public string Detail
    {
        get
        {
            // The id is always the first part; each other part is added only when it is non-empty,
            // in the order type, level, workset, operation.
            var parts = new List<string> { StringTable.Text021() + Entry.ElementId.ToString() };

            if (!string.IsNullOrEmpty(Entry.TypeName))
            {
                parts.Add(Entry.TypeName);
            }

            if (!string.IsNullOrEmpty(Entry.LevelName))
            {
                parts.Add(Entry.LevelName);
            }

            if (!string.IsNullOrEmpty(Entry.WorksetName))
            {
                parts.Add(Entry.WorksetName);
            }

            if (!string.IsNullOrEmpty(Entry.Operation))
            {
                parts.Add(StringTable.Text022() + Entry.Operation + StringTable.Text023());
            }

            return string.Join(StringTable.Text024(), parts);
        }
    }

    /// <summary>Gets whether the element can be shown in the open model.</summary>
    public bool CanShow => FromOpenModel && Entry.Action != ChangeKind.Deleted && Entry.ElementId > 0L;

    /// <summary>Gets the tooltip for showing the element.</summary>
    public string ShowTip
    {
        get
        {
            // The checks run in the same order as CanShow's conditions, so the tooltip names the
            // first one that fails.
            if (!FromOpenModel)
            {
                return StringTable.Text028() + Entry.ModelName + StringTable.Text029();
            }

            if (Entry.Action == ChangeKind.Deleted)
            {
                return StringTable.Text027();
            }

            // When all three checks pass, this is the case where CanShow is true.
            return Entry.ElementId <= 0L ? StringTable.Text025() : StringTable.Text026();
        }
    }

    /// <summary>Gets the tooltip for isolating the element.</summary>
    public string IsolateTip => CanShow ? StringTable.Text030() : ShowTip;

    /// <inheritdoc />
    public override string ToString() => Title;
}
