/*
 * Edits a copy of an outer dimension configuration in a modal dialog: the sides to dimension and a
 * list of chains, each with its own offset and flags. ConfigViewModel owns the copied config and
 * one ChainViewModel per chain. Side, flag and offset edits, as well as adding or removing rows,
 * all raise Changed, which redraws the scheme. The preview uses BuildChains, which falls back to
 * the old offset when the typed one is unusable. Accept uses BuildConfig, which validates strictly
 * and writes the offsets into the chains; only on success does Edited get set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using App.GridDimensioning;
using Resources;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// Задание цепочек размеров внешних сторон здания. Смещение каждой из них — своё.
    /// </summary>
    public partial class OuterDimConfigWindow : Window
    {
        private readonly ConfigViewModel _vm;

        public OuterDimConfigWindow(OuterDimConfig source,
            IEnumerable<string> otherNames = null)
        {
            AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            // The source is cloned, so cancelling leaves the caller's object unchanged; otherNames
            // are the names this one must not duplicate.
            _vm = new ConfigViewModel(source.Clone(), otherNames);
            DataContext = _vm;
            // Subscribed before the first draw, so every later edit redraws the scheme.
            _vm.Changed += ShowScheme;
            ShowScheme();
            try { Icon = ToolIcons.Render(ToolKind.Outer, 32); }
            catch { }
        }

        // Схема рисуется по тем же значениям, что пойдут в размер.
        private void ShowScheme()
        {
            var chains = _vm.BuildChains();
            SchemePlan.Show(_vm.SideTop, _vm.SideBottom, _vm.SideLeft, _vm.SideRight, chains);
            // The number of chains the scheme plan could not show; the extra note appears only
            // when it is positive.
            var low = SchemePlan.Hidden;
            SchemeMore.Text = low > 0 ? StringTable.GetString100() + 6 + StringTable.GetString101() + low + StringTable.GetString102() : string.Empty;
            SchemeMore.Visibility = low > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public OuterDimConfig Edited { get; private set; }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Returns null with a message at the first failed check, and the window then stays
            // open.
            var edited = _vm.BuildConfig(out var said);
            if (edited == null)
            {
                AlraDex.Core.Views.TelretiaDialog.Message(this, said, StringTable.GetString103());
                return;
            }
            Edited = edited;
            // Setting DialogResult on the modally shown window closes it with a true result.
            DialogResult = true;
        }

        /// <summary>
        /// Closing without Accept leaves Edited null.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { Close(); }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }

        /// <summary>Строка цепочки размеров: владелец нужен для порядкового номера в списке.</summary>
        public class ChainViewModel : INotifyPropertyChanged
        {
            private readonly ConfigViewModel _owner;
            /// <summary>
            /// The offset is kept as raw text so invalid input can stay on screen; Chain.OffsetMm
            /// is written only by BuildConfig.
            /// </summary>
            private string _offset;

            public ChainViewModel(ConfigViewModel owner, OuterChain chain)
            {
                _owner = owner;
                Chain = chain;
                Offset = SheetValueValidator.FormatValue(chain.OffsetMm);
                // The row removes itself through its owner, which also renumbers the rest.
                RemoveCommand = new AlraDex.Core.Views.UiCommand(p => _owner.RemoveChain(this), null);
            }

            public OuterChain Chain { get; }

            /// <summary>Порядковый номер в списке.</summary>
            public int Number => _owner.ChainNumber(this);

            public string Offset
            {
                get => _offset;
                set { _offset = value; Fire(StringTable.GetString241()); }
            }

            // Свойства построчные: флажок ставится на данной цепочке, а не на общем наборе.
            public bool Walls { get => Chain.Walls; set { Chain.Walls = value; Fire(StringTable.GetString362()); } }
            /// <summary>
            /// Flags write straight into the row's chain, which is the object BuildConfig later
            /// puts into the config.
            /// </summary>
            public bool Openings { get => Chain.Openings; set { Chain.Openings = value; Fire(StringTable.GetString363()); } }
            public bool Intersecting { get => Chain.Intersecting; set { Chain.Intersecting = value; Fire(StringTable.GetString364()); } }
            public bool Grids { get => Chain.Grids; set { Chain.Grids = value; Fire(StringTable.GetString365()); } }
            public bool OuterGrids { get => Chain.OuterGrids; set { Chain.OuterGrids = value; Fire(StringTable.GetString366()); } }
            public bool Overall { get => Chain.Overall; set { Chain.Overall = value; Fire(StringTable.GetString367()); } }

            /// <summary>Смещение для схемы: введённое, если оно в допустимых пределах, иначе прежнее.</summary>
            public double SchemeOffsetMm =>
                SheetValueValidator.TryParseSheetValue(_offset, out var v) && v > 0 && v <= 500
                    ? v : Chain.OffsetMm;

            public ICommand RemoveCommand { get; }

            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyChanged()
            {
                // Called by the owner after rows are added or removed, so bound views refresh rows
                // whose position shifted.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString368()));
            }

            private void Fire([CallerMemberName] string name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                // Every row edit also raises the owner's Changed, which redraws the scheme.
                _owner.RaiseChanged();
            }
        }

        /// <summary>
        /// Состояние окна: редактируемый набор и строки его цепочек.
        /// </summary>
        public class ConfigViewModel : INotifyPropertyChanged
        {
            private readonly OuterDimConfig _config;
            private readonly List<string> _otherNames;

            public ConfigViewModel(OuterDimConfig config, IEnumerable<string> otherNames = null)
            {
                _config = config;
                // A null list of other names becomes an empty list, so the duplicate check never
                // sees null.
                _otherNames = (otherNames ?? Enumerable.Empty<string>()).ToList();
                // Rows wrap the chain objects of the cloned config itself, not copies.
                Chains = new System.Collections.ObjectModel.ObservableCollection<ChainViewModel>(
                    config.Chains.Select(RowFor));
                // Adding or removing rows also redraws the scheme.
                Chains.CollectionChanged += (s, e) => RaiseChanged();
                AddChainCommand = new AlraDex.Core.Views.UiCommand(p =>
                {
                    Chains.Add(RowFor(new OuterChain()));
                    // All rows are notified, not just the new one, so numbering refreshes
                    // throughout.
                    foreach (var r in Chains) r.NotifyChanged();
                }, null);
            }

            /// <summary>
            /// Changing the name raises no notification and no redraw.
            /// </summary>
            public string Name { get => _config.Name; set => _config.Name = value; }
            public bool SideTop { get => _config.SideTop; set { _config.SideTop = value; Fire(StringTable.GetString369()); } }
            public bool SideBottom { get => _config.SideBottom; set { _config.SideBottom = value; Fire(StringTable.GetString370()); } }
            public bool SideLeft { get => _config.SideLeft; set { _config.SideLeft = value; Fire(StringTable.GetString371()); } }
            public bool SideRight { get => _config.SideRight; set { _config.SideRight = value; Fire(StringTable.GetString372()); } }

            public event PropertyChangedEventHandler PropertyChanged;
            public event Action Changed;

            public void RaiseChanged()
            {
                Changed?.Invoke();
            }

            private void Fire([CallerMemberName] string name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                RaiseChanged();
            }

            /// <summary>
            /// Цепочки для схемы — со смещениями, введёнными в строках.
            /// </summary>
            public List<OuterChain> BuildChains()
            {
                var chains = new List<OuterChain>();
                foreach (var r in Chains)
                {
                    // Clones are used so that preview offsets never touch the edited chains; for
                    // example, offset text "25" gives 25, while "0", "600" or unparsable text
                    // keeps the chain's stored offset.
                    var c = r.Chain.Clone();
                    c.OffsetMm = r.SchemeOffsetMm;
                    chains.Add(c);
                }
                return chains;
            }

            public System.Collections.ObjectModel.ObservableCollection<ChainViewModel> Chains { get; }

            public ICommand AddChainCommand { get; }

            /// <summary>
            /// Numbers are 1-based; a row not in the list gets 0.
            /// </summary>
            public int ChainNumber(ChainViewModel row) { return Chains.IndexOf(row) + 1; }

            private ChainViewModel RowFor(OuterChain c)
            {
                return new ChainViewModel(this, c);
            }

            public void RemoveChain(ChainViewModel row)
            {
                Chains.Remove(row);
                foreach (var r in Chains) r.NotifyChanged();
            }

            public OuterDimConfig BuildConfig(out string said)
            {
                said = null;
                // The checks run in order and stop at the first failure: name, duplicate, sides,
                // each offset, then content.
                if (string.IsNullOrWhiteSpace(_config.Name))
                {
                    said = StringTable.GetString373();
                    return null;
                }
                if (ConfigNames.ContainsName(_otherNames, _config.Name))
                {
                    said = StringTable.GetString374() + _config.Name.Trim() + StringTable.GetString375();
                    return null;
                }
                // The name is trimmed only after it passes both name checks.
                _config.Name = _config.Name.Trim();

                if (!_config.SideTop && !_config.SideBottom && !_config.SideLeft && !_config.SideRight)
                {
                    said = StringTable.GetString376();
                    return null;
                }

                // The chain list is rebuilt from the rows in their on-screen order, so removed
                // rows drop out.
                _config.Chains = new List<OuterChain>();
                foreach (var r in Chains)
                {
                    var what = StringTable.GetString377() + r.Number;
                    said = SheetValueValidator.ValidateSheetValue(r.Offset, what, out var offset);
                    // This overload takes no range, and only a positive value is additionally
                    // required; for example, "0" fails, and so does unparsable text.
                    if (said == null && offset <= 0)
                        said = StringTable.GetString90() + what + StringTable.GetString378();
                    if (said != null)
                        return null;
                    r.Chain.OffsetMm = offset;
                    _config.Chains.Add(r.Chain);
                }
                if (_config.Chains.Count == 0)
                {
                    said = StringTable.GetString379();
                    return null;
                }
                // At least one chain must report HasContent; a chain list with nothing to
                // dimension is rejected.
                if (!_config.Chains.Any(c => c.HasContent))
                {
                    said = StringTable.GetString380();
                    return null;
                }
                return _config;
            }
        }
    }
}
