namespace Common {

    /// <summary>
    /// Order decides where the module sits among others; Initialize receives the ribbon tab name to
    /// place its controls on.
    /// </summary>
    public interface IRibbonModule {

        string Name { get; }

        int Order { get; }

        void Initialize(Autodesk.Revit.UI.UIControlledApplication application, string tabName);
    }
}
