namespace AlraDex.Core {
    /// <summary>
    /// StartSession receives the Revit application during load; StopSession takes no argument.
    /// </summary>
    public interface ISessionModule {
        void StartSession(Autodesk.Revit.UI.UIControlledApplication application);
        void StopSession();
    }
}
