// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side: the host raises the application's events with the Raise* methods below (the stand-in's
// own, not Revit's); ControlledApplication forwards its events to the same handlers.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The running program: version and document events.</summary>
    public class Application
    {
        public string VersionNumber { get; set; } = "2024";

        public string VersionBuild { get; set; } = "24.0.0.0";

        public string Username { get; set; } = Environment.UserName;

        /// <summary>Host-side set-up: the Revit Server hosts named in the session's settings.</summary>
        public System.Collections.Generic.List<string> RevitServerNetworkHosts { get; } = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.IList<string> GetRevitServerNetworkHosts() => RevitServerNetworkHosts;

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>The shared-parameter file of the session.</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;

        /// <summary>Reads the session's shared-parameter file; null when it is missing or not of its form.</summary>
        public DefinitionFile OpenSharedParameterFile() => DefinitionFile.Read(SharedParametersFilename);

        private readonly System.Collections.Generic.List<Document> _documents = new System.Collections.Generic.List<Document>();

        /// <summary>The open documents: each one opened with UIApplication.Open and not closed since.</summary>
        public DocumentSet Documents => new DocumentSet(_documents.FindAll(d => d.IsValidObject));

        /// <summary>Host-side: the model files that OpenDocumentFile can open, by their path.</summary>
        public System.Collections.Generic.Dictionary<string, Document> ModelFiles { get; } =
            new System.Collections.Generic.Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
            if (!ModelFiles.TryGetValue(path, out Document document))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The model " + path + " cannot be opened.");
            }

            document.Application = this;
            Opened(document);
            return document;
        }

        internal void Opened(Document document)
        {
            if (!_documents.Contains(document))
            {
                _documents.Add(document);
            }
        }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;

        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;

        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest;

        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;

        public event EventHandler<DocumentWorksharingEnabledEventArgs> DocumentWorksharingEnabled;

        public event EventHandler<LinkedResourceOpenedEventArgs> LinkedResourceOpened;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        public void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);

        public void RaiseDocumentClosing(DocumentClosingEventArgs args) => DocumentClosing?.Invoke(this, args);

        public void RaiseDocumentSynchronizingWithCentral(DocumentSynchronizingWithCentralEventArgs args) => DocumentSynchronizingWithCentral?.Invoke(this, args);

        public void RaiseDocumentSynchronizedWithCentral(DocumentSynchronizedWithCentralEventArgs args) => DocumentSynchronizedWithCentral?.Invoke(this, args);

        public void RaiseDocumentReloadingLatest(DocumentReloadingLatestEventArgs args) => DocumentReloadingLatest?.Invoke(this, args);

        public void RaiseDocumentReloadedLatest(DocumentReloadedLatestEventArgs args) => DocumentReloadedLatest?.Invoke(this, args);

        public void RaiseDocumentWorksharingEnabled(DocumentWorksharingEnabledEventArgs args) => DocumentWorksharingEnabled?.Invoke(this, args);

        public void RaiseLinkedResourceOpened(LinkedResourceOpenedEventArgs args) => LinkedResourceOpened?.Invoke(this, args);

        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());

        /// <summary>Called by a committing transaction that met failures; returns the handlers' result.</summary>
        internal FailureProcessingResult RaiseFailuresProcessing(Document document, FailuresAccessor failures)
        {
            var args = new FailuresProcessingEventArgs(failures);
            FailuresProcessing?.Invoke(this, args);
            return args.GetProcessingResult();
        }
    }

    /// <summary>The application as an add-in sees it while starting: the same events and version.</summary>
    public class ControlledApplication
    {
        public ControlledApplication(Application application)
        {
            Application = application;
        }

        internal Application Application { get; }

        public string VersionNumber => Application.VersionNumber;

        public string VersionBuild => Application.VersionBuild;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => Application.DocumentChanged += value;
            remove => Application.DocumentChanged -= value;
        }

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing
        {
            add => Application.DocumentClosing += value;
            remove => Application.DocumentClosing -= value;
        }

        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral
        {
            add => Application.DocumentSynchronizingWithCentral += value;
            remove => Application.DocumentSynchronizingWithCentral -= value;
        }

        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral
        {
            add => Application.DocumentSynchronizedWithCentral += value;
            remove => Application.DocumentSynchronizedWithCentral -= value;
        }

        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest
        {
            add => Application.DocumentReloadingLatest += value;
            remove => Application.DocumentReloadingLatest -= value;
        }

        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest
        {
            add => Application.DocumentReloadedLatest += value;
            remove => Application.DocumentReloadedLatest -= value;
        }

        public event EventHandler<LinkedResourceOpenedEventArgs> LinkedResourceOpened
        {
            add => Application.LinkedResourceOpened += value;
            remove => Application.LinkedResourceOpened -= value;
        }

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized
        {
            add => Application.ApplicationInitialized += value;
            remove => Application.ApplicationInitialized -= value;
        }

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing
        {
            add => Application.FailuresProcessing += value;
            remove => Application.FailuresProcessing -= value;
        }
    }
}
