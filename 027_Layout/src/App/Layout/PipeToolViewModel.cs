/*
 * View model for one tool window that runs align, split or rotate on the current Revit selection.
 * The mode fixed at construction decides whether the selection is held as MEP curves or as general
 * elements. Every reload, model change or prune ends in UpdateScope, which refreshes the scope
 * text, the scheme's figures and command enablement. Text fields are parsed on each set, keep the
 * last valid number and push it into MepScheme, whose Edited event writes back through the same
 * setters. Run and Take prune vanished items first and send their status through one GoneNotice,
 * which ModelChanged feeds with deleted and restored ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using App.Strings;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Mep.ViewModels;
using PipeGeometry = Layout.MepCurveUtils;

namespace App.Layout
{
    public class PipeToolViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly TileOperation _tool;
        /// <summary>
        /// Only one holder is filled for a mode: _elements in rotate mode and _curves otherwise,
        /// and LoadSelection passes null to the other.
        /// </summary>
        private readonly HeldElements<MEPCurve> _curves = new HeldElements<MEPCurve>();
        private readonly HeldElements<Element> _elements = new HeldElements<Element>();
        private readonly GoneNotice<long> _untold = ChangeMessages.CreateChangeLog();
        /// <summary>
        /// Holds the count of items the rotate selection turned away; it is read and refreshed only
        /// in rotate mode.
        /// </summary>
        private int _rejected;
        /// <summary>
        /// Holds the longest pipe or duct segment in millimetres, or null when none has a length;
        /// it is recomputed only in split mode.
        /// </summary>
        private double? _longestSplitMm;
        /// <summary>
        /// Each parsed value keeps the last valid number when its text fails to parse, and the
        /// matching Ok flag records the failure for Run's validation.
        /// </summary>
        private double _elevationMm;
        private string _elevation = StringTable.GetString65();
        private bool _elevationOk = true;
        private string _piece = StringTable.GetString66();
        private double _pieceMm = 6000.0;
        private bool _pieceOk = true;
        private string _angle = StringTable.GetString67();
        private double _angleDeg = 90.0;
        private bool _angleOk = true;
        private string _status = string.Empty;
        public Window OwnerWindow {
            get;
            set;
        }
        public string ScopeText {
            get;
            private set;
        } = string.Empty;
        public PipeToolViewModel(UIDocument uidoc, TileOperation tool) {
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _tool = tool;
            PickCommand = new RelayCommand(OnPick, null);
            // Run is enabled while the mode's holder has items, whereas Take looks only at the
            // curve holder.
            RunCommand = new RelayCommand(OnRun, _ => Count > 0);
            TakeCommand = new RelayCommand(OnTake, _ => _curves.Count > 0);
            // The scheme starts from the same numeric defaults as the fields.
            Scheme = new MepScheme(tool){ ElevationMm = _elevationMm, PieceMm = _pieceMm, AngleDeg = _angleDeg };
            // Scheme edits go back through the text setters, so the value is reparsed, validated
            // and pushed into Scheme again like a typed entry.
            Scheme.Edited += value => {
                switch (_tool) {
                    case TileOperation.Split :
                        Piece = value.ToString(StringTable.GetString65(), CultureInfo.CurrentCulture);
                        return;
                    case TileOperation.Rotate :
                        Angle = MepScheme.Format(value);
                        return;
                    default :
                        Elevation = MepScheme.Format(value);
                        return;
                }
            };
        }
        public MepScheme Scheme {
            get;
        }
        public ICommand PickCommand {
            get;
        }
        public ICommand RunCommand {
            get;
        }
        public ICommand TakeCommand {
            get;
        }
        public bool IsAlign => _tool == TileOperation.Align;
        public bool IsSplit => _tool == TileOperation.Split;
        public bool IsRotate => _tool == TileOperation.Rotate;
        public string Title {
            get {
                switch (_tool) {
                    case TileOperation.Split:
                        return StringTable.GetString68();
                    case TileOperation.Rotate:
                        return StringTable.GetString69();
                    default:
                        return StringTable.GetString70();
                }
            }
        }
        public string WindowTitle => StringTable.GetString71() + Title;
        public string Hint {
            get {
                switch (_tool) {
                    case TileOperation.Split:
                        return StringTable.GetString72();
                    case TileOperation.Rotate:
                        return StringTable.GetString73();
                    default:
                        return StringTable.GetString74();
                }
            }
        }
        public string Elevation {
            get {
                return _elevation;
            }

            set {
                _elevation = value;
                OnProperty(StringTable.GetString75());
                double mm;
                // The raw text is stored and announced even when invalid, so the box keeps what
                // was typed. Only a successful parse replaces _elevationMm, and Scheme receives
                // the last good value.
                _elevationOk = LayoutMath.TryParseLength(value, out mm);
                if (_elevationOk) {
                    _elevationMm = mm;
                }

                if (Scheme != null) {
                    Scheme.ElevationMm = _elevationMm;
                }
            }
        }
        public string Piece {
            get { return _piece; }
            set {
                _piece = value;
                OnProperty(StringTable.GetString76());
                double mm;
                // Zero or negative lengths count as unparsed, so Split never receives a
                // non-positive piece length.
                _pieceOk = LayoutMath.TryParseLength(value, out mm) && mm > 0;
                if (_pieceOk) {
                    _pieceMm = mm;
                }

                if (Scheme != null) {
                    Scheme.PieceMm = _pieceMm;
                }
            }
        }
        public string Angle {
            get { return _angle; }
            set {
                _angle = value;
                OnProperty(StringTable.GetString56());
                double deg;
                // Degrees go through the length parser, so the same token stripping and
                // decimal-comma handling apply, and negative angles are accepted.
                _angleOk = LayoutMath.TryParseLength(value, out deg);
                if (_angleOk) {
                    _angleDeg = deg;
                }

                if (Scheme != null) {
                    Scheme.AngleDeg = _angleDeg;
                }
            }
        }
        public string StatusText {
            get { return _status; }
            set {
                _status = value;
                OnProperty(StringTable.GetString77());
            }
        }
        /// <summary>
        /// Rotate mode counts general elements, while align and split count curves.
        /// </summary>
        private bool NothingPicked => IsRotate
                ? _elements.Count == 0
                : _curves.Count == 0;

        public bool AlignEmpty => IsAlign && NothingPicked;
        public bool SplitEmpty => IsSplit && NothingPicked;
        public bool RotateEmpty => IsRotate && NothingPicked;
        /// <summary>
        /// Skips anything that is not a pipe or duct or has no measurable length. For example,
        /// lengths 1200 and 3000 give 3000, and no qualifying curve gives null.
        /// </summary>
        private static double? MaxSegment(IEnumerable<MEPCurve> curves) {
            double? result = null;
            foreach (MEPCurve curve in curves) {
                if (!PipeGeometry.IsPipeOrDuct(curve)) {
                    continue;
                }

                double? length = PipeGeometry.GetLengthMm(curve);
                if (!length.HasValue) {
                    continue;
                }

                if (!result.HasValue || length > result) {
                    result = length;
                }
            }

            return result;
        }
        private int Count => IsRotate ? _elements.Count : _curves.Count;
        public void Refresh() {
            this.LoadSelection();
        }
        private void LoadSelection() {
            // The change log is cleared before the held set is rebuilt from the fresh selection.
            _untold.Clear();
            if (IsRotate) {
                // The out parameter refreshes _rejected only on this path, the only mode that
                // reads it.
                _elements.Set(PipeGeometry.GetSelectedElements(_uidoc, out _rejected));
                _curves.Set(null);
            } else {
                _curves.Set(PipeGeometry.GetSelectedMepCurves(_uidoc));
                _elements.Set(null);
            }

            if (IsSplit) {
                _longestSplitMm = MaxSegment(_curves.Items);
            }

            UpdateScope();
        }
        private void UpdateScope() {
            if (IsRotate) {
                ScopeText = _elements.Count == 0
                    ? StringTable.GetString79()
                    : StringTable.GetString78() + _elements.Count;
                if (_rejected > 0) {
                    ScopeText += Environment.NewLine + StringTable.GetString80() + _rejected;
                }

                // Tells the scheme how many held elements are point elements.
                Scheme.PointElements = _elements.Items.Count(PipeGeometry.IsPointElement);
            } else if (IsSplit) {
                // Curves that are not pipes or ducts are counted as uncut for both the scope text
                // and the scheme.
                int uncut = 0;
                foreach (MEPCurve curve in _curves.Items) {
                    if (!PipeGeometry.IsPipeOrDuct(curve)) {
                        uncut++;
                    }
                }

                ScopeText = _curves.Count == 0
                    ? StringTable.GetString81()
                    : StringTable.GetString78() + _curves.Count;
                if (uncut > 0) {
                    ScopeText += Environment.NewLine + StringTable.GetString82() + uncut;
                }

                Scheme.LongestMm = _longestSplitMm;
                Scheme.UncutCount = uncut;
            } else {
                ScopeText = _curves.Count == 0
                    ? StringTable.GetString83()
                    : StringTable.GetString78() + _curves.Count;
            }

            // Four more properties, named by string-table entries, are announced.
            // InvalidateRequerySuggested then makes WPF re-evaluate Run and Take against the new
            // counts.
            OnProperty(StringTable.GetString84());
            OnProperty(StringTable.GetString85());
            OnProperty(StringTable.GetString86());
            OnProperty(StringTable.GetString87());
            CommandManager.InvalidateRequerySuggested();
        }
        public WatchMode WatchMode => WatchMode.OnReturn;
        public bool WatchOwnEdits => false;
        public void ModelChanged(ModelChange modelChange) {
            if (modelChange == null) {
                return;
            }
            // Only the holder for the current mode is synced; if the change touched none of its
            // items, status and scope stay as they are.
            HeldChange change = IsRotate ? _elements.Sync(modelChange) : _curves.Sync(modelChange);
            if (!change.Any) {
                return;
            }

            if (IsSplit) {
                _longestSplitMm = MaxSegment(_curves.Items);
            }

            UpdateScope();
            // Deleted ids are kept and restored ones dropped, so a later Tell still mentions
            // items that are still gone.
            _untold.Gone(string.Empty, change.Deleted);
            _untold.Back(change.Restored);
            var parts = new List<string>();
            // The deleted count uses the first phrase and the restored count the second, and each
            // is null at zero. For example, 2 deleted and 0 restored gives one phrase, and
            // StatusText is kept when both are null.
            string gone = ChangeMessages.ElevationCountMessage(change.Deleted.Count);
            if (gone != null) {
                parts.Add(gone);
            }

            string back = ChangeMessages.PieceCountMessage(change.Restored.Count);
            if (back != null) {
                parts.Add(back);
            }

            if (parts.Count > 0) {
                StatusText = string.Join(StringTable.GetString88(), parts);
            }
        }
        private int PruneDeleted() {
            // Returns how many held items no longer exist; a zero count skips the recomputation.
            int count = IsRotate ? _elements.DropDead() : _curves.DropDead();
            if (count == 0) {
                return 0;
            }

            if (IsSplit) {
                _longestSplitMm = MaxSegment(_curves.Items);
            }

            UpdateScope();
            return count;
        }
        private void Pick() {
            AlraDex.Core.Views.ModelPicker.PickResult picked = AlraDex.Core.Views.ModelPicker.Pick(
                OwnerWindow,
                _uidoc,
                StringTable.GetString89(),
                null);
            // A picker error is shown in a dialog, and an unchanged pick leaves selection and
            // status as they were.
            if (!string.IsNullOrEmpty(picked.Error)) {
                AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, picked.Error, WindowTitle);
                return;
            }

            if (!picked.Changed) {
                return;
            }

            LoadSelection();
            StatusText = picked.Summary;
        }
        private void Take() {
            // Pruning first makes index 0 below a live curve. With nothing left, a status is
            // written only if pruning emptied the list.
            int pruned = PruneDeleted();
            if (_curves.Count == 0) {
                if (pruned > 0) {
                    StatusText = _untold.Tell(StringTable.GetString90() + pruned + StringTable.GetString91());
                }

                return;
            }

            string gone = ChangeMessages.ElevationCountMessage(pruned);
            // Only the first held curve supplies the elevation.
            double? midElevation = PipeGeometry.GetMidElevationMm(_curves.Items[0]);
            if (!midElevation.HasValue) {
                StatusText = _untold.Tell(gone, StringTable.GetString92());
                return;
            }

            // Assigning Elevation reparses the text formatted in the current culture. The parser
            // maps a comma to a point, so a decimal comma such as 2750,5 reads back as 2750.5.
            Elevation = midElevation.Value.ToString(StringTable.GetString64(), CultureInfo.CurrentCulture);
            StatusText = _untold.Tell(gone, StringTable.GetString93());
        }
        private void Run() {
            int pruned = PruneDeleted();
            // Same early exit as Take, but using the mode's own count.
            if (Count == 0) {
                if (pruned > 0) {
                    StatusText = _untold.Tell(StringTable.GetString90() + pruned + StringTable.GetString91());
                }

                return;
            }

            string error = InputError();
            if (error != null) {
                AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, error, WindowTitle);
                return;
            }

            // A whole-turn angle is reported and not run: 720 % 360 and -360 % 360 both give zero.
            if (IsRotate && Math.Abs(_angleDeg % 360.0) < 1e-9) {
                StatusText = _untold.Tell(StringTable.GetString94());
                return;
            }

            OperationResult result;
            switch (_tool) {
                case TileOperation.Split:
                    // ToList hands the operation a copy of the held items rather than the holder
                    // itself.
                    result = PipeGeometry.Split(_doc, _curves.Items.ToList(), _pieceMm);
                    break;
                case TileOperation.Rotate:
                    result = PipeGeometry.Rotate(_doc, _elements.Items.ToList(), _angleDeg);
                    break;
                default:
                    result = PipeGeometry.Align(_doc, _curves.Items.ToList(), _elevationMm);
                    break;
            }

            // Each pruned item is counted as a skip, so the summary accounts for items that
            // vanished before the run.
            for (int index = 0; index < pruned; index++) {
                result.CountSkip(StringTable.GetString95());
            }

            StatusText = _untold.Tell(result.Summary);
            // Reloads from the selection so the held set and scope reflect the model after the
            // operation.
            LoadSelection();
            if (result.Failures.Count == 0) {
                return;
            }

            // OperationResult already caps Failures at ten, so Take(10) keeps the same limit.
            AlraDex.Core.Views.TelretiaDialog.Message(
                OwnerWindow,
                result.Summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10)),
                WindowTitle);
        }
        private string InputError() {
            return LayoutMath.ValidationMessage(_tool, _elevationOk, _pieceOk, _angleOk);
        }
        private void OnPick(object parameter) {
            this.Pick();
        }
        private void OnRun(object parameter) {
            this.Run();
        }
        private void OnTake(object parameter) {
            this.Take();
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every setter passes an explicit name, so the CallerMemberName default is not relied on
        /// there.
        /// </summary>
        private void OnProperty([CallerMemberName] string name = null) {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
