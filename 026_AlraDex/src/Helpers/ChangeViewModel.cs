/*
 * Wraps one HistoryEntry for display in a model-history list, turning its fields into localized
 * text for time, user, title and detail. It also decides whether the show and isolate actions
 * apply, from the FromOpenModel flag fixed at construction plus the entry's action and element id.
 * Every property is recomputed from Entry on each read.
 */
using System;
using RevitCommon;

namespace Helpers
{
    public class ChangeViewModel
    {
        /// <summary>
        /// The one-argument form assumes the entry belongs to the model that is currently open.
        /// </summary>
        public ChangeViewModel(HistoryEntry entry) : this(entry, fromOpenModel: true)
        {
        }

        public ChangeViewModel(HistoryEntry entry, bool fromOpenModel)
        {
            Entry = entry;
            FromOpenModel = fromOpenModel;
        }

        public HistoryEntry Entry { get; }
        public bool FromOpenModel { get; }

        public string When
        {
            get { return Entry.Moment.ToString(L.ModelHistory_DateTimeFormat); }
        }

        public string User
        {
            get
            {
                if (!string.IsNullOrEmpty(Entry.UserName))
                {
                    return Entry.UserName;
                }
                return L.ModelHistory_Unknown;
            }
        }

        public string Action
        {
            get { return Entry.ActionText; }
        }

        public string ActionKey
        {
            get { return Entry.Action.ToString(); }
        }

        public string Title
        {
            get
            {
                // Empty strings become null so each branch below tests a single condition.
                string cat = string.IsNullOrEmpty(Entry.Category) ? null : Entry.Category;
                string nm = string.IsNullOrEmpty(Entry.ElementName) ? null : Entry.ElementName;
                // With neither category nor name, the fallback text plus the element id is
                // returned; with category "Walls" and name "Basic", the result is "Walls", the
                // separator, then "Basic".
                if (cat == null && nm == null)
                {
                    return L.ModelHistory_ElementFallback + Entry.ElementId;
                }
                if (cat == null)
                {
                    return nm;
                }
                if (nm != null)
                {
                    return cat + L.ModelHistory_TitleSeparator + nm;
                }
                return cat;
            }
        }

        public string Detail
        {
            get
            {
                // The id part always comes first, so Detail is never empty; optional parts follow
                // in the fixed order type, level, workset, operation.
                var parts = new System.Collections.Generic.List<string> { L.ModelHistory_IdPrefix + Entry.ElementId };
                if (!string.IsNullOrEmpty(Entry.TypeName)) parts.Add(Entry.TypeName);
                if (!string.IsNullOrEmpty(Entry.LevelName)) parts.Add(Entry.LevelName);
                if (!string.IsNullOrEmpty(Entry.WorksetName)) parts.Add(Entry.WorksetName);
                if (!string.IsNullOrEmpty(Entry.Operation)) parts.Add(L.ModelHistory_OperationPrefix + Entry.Operation + L.ModelHistory_OperationSuffix);
                return string.Join(L.ModelHistory_DetailSeparator, parts);
            }
        }

        public bool CanShow
        {
            // Deleted elements and ids of zero or less cannot be located in the model.
            get { return FromOpenModel && Entry.Action != ChangeKind.Deleted && Entry.ElementId > 0; }
        }

        public string ShowTip
        {
            get
            {
                // Checks run in the same order as CanShow's conditions, so the tip names the first
                // reason showing is blocked.
                if (!FromOpenModel) return L.ModelHistory_ShowInModelTip_NoModelPrefix + Entry.ModelName + L.ModelHistory_ShowInModelTip_NoModelSuffix;
                if (Entry.Action == ChangeKind.Deleted) return L.ModelHistory_ShowReadonlyTip;
                if (Entry.ElementId <= 0) return L.ModelHistory_ShowReadonlyTip_NoElement;
                return L.ModelHistory_ShowInModelTip;
            }
        }

        public string IsolateTip
        {
            // When showing is blocked, isolating reuses the explanation from ShowTip.
            get { return CanShow ? L.ModelHistory_IsolateTip : ShowTip; }
        }

        public override string ToString()
        {
            // Text conversion of the wrapper yields its Title.
            return Title;
        }
    }
}
