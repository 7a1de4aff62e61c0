using System;
using System.Windows;
using ChangeTracking;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;

namespace AlraDex.ModelHistory.Views;

/// <summary>
/// The change history of the open model.
/// </summary>
public partial class HistoryWindow
{
    private readonly HistoryViewModel _vm;

    /// <summary>Opens the window for the given document.</summary>
    public HistoryWindow(UIDocument uidoc)
    {
        ThemeManager.EnsureInitialized();

        InitializeComponent();

        _vm = new HistoryViewModel(uidoc);
        DataContext = _vm;
        _vm.OwnerWindow = this;

        // Loading waits for the window to appear, and closing shuts the view model down, so its
        // life matches the window's.
        Loaded += (_, _) => _vm.Load();
        Closed += (_, _) => _vm.Shutdown();

        // A failure to load the icon must not stop the window from opening.
        try
        {
            Icon = IconLoader.Create(32);
        }
        catch
        {
            // Icon stays default.
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ThemeManager.TitleBar(this);
    }
}
