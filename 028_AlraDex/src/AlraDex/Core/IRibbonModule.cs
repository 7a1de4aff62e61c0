namespace AlraDex.Core {

    /// <summary>
    /// Order decides where the module sits among others; Register receives the ribbon tab name to
    /// place its controls on.
    /// </summary>
    public interface IRibbonModule {

        string Name { get; }

        int Order { get; }

        void Register(Autodesk.Revit.UI.UIControlledApplication application, string tabName);
    }
}
