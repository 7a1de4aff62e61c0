/*
 * Builds the section-box settings window: it initialises theming before the XAML loads, binds a
 * new margin view model whose Saved event closes the window, and focuses and selects the margin
 * box once the window has loaded.
 */
namespace AlraDex.ViewTools.Views {

    /// <summary>
    /// Global section-box settings: the margin, edited through its view model.
    /// </summary>
    public partial class SectionBoxSettingsWindow {
        public SectionBoxSettingsWindow() {
            AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            var dc = new App.FieldEditor.MarginSettingsViewModel();
            dc.Saved += new System.Action(this.Close);
            DataContext = dc;
            // If the icon cannot be created, the error is swallowed and the window still opens
            // without an icon.
            try {
                Icon = ViewOrganizer.ViewToolIconRenderer.CreateIcon(AlraDex.ViewTools.Models.ViewTool.SectionBoxSettings, 32);
            } catch {
            }
            Loaded += (s, e) => { MarginBox.Focus(); MarginBox.SelectAll(); };
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }
    }
}
