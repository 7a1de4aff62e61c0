// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a link type's `FileStatus` (Loaded by default) and `ExternalFile`;
// `Document.SharesCoordinatesWith` holds the files (paths) in the document's coordinate hierarchy.
// A file is there when it is on disk or is one of the host's model files (`Application.ModelFiles`,
// where a server path such as RSN://… is set up).
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.DB
{
    public enum LinkedFileStatus
    {
        Loaded,
        Unloaded,
        NotFound,
        LocallyUnloaded,
        InClosedWorkset,
    }

    public enum ImportPlacement
    {
        Origin,
        Shared,
    }

    public enum WorksetConfigurationOption
    {
        CloseAllWorksets,
        OpenLastViewed,
    }

    public class WorksetConfiguration
    {
        public WorksetConfiguration(WorksetConfigurationOption option)
        {
        }
    }

    public class RevitLinkOptions
    {
        public RevitLinkOptions(bool relativePath)
        {
        }
    }

    public interface ISaveSharedCoordinatesCallback
    {
    }

    public partial class LinkLoadResult : IDisposable
    {
        /// <summary>The link type the load created.</summary>
        public ElementId ElementId { get; internal set; } = ElementId.InvalidElementId;

        public void Dispose()
        {
        }
    }

    public partial class Document
    {
        /// <summary>Host-side set-up: the files whose models share this document's coordinates.</summary>
        public ISet<string> SharesCoordinatesWith { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public partial class RevitLinkType
    {
        /// <summary>Host-side set-up; the loads below change it.</summary>
        public LinkedFileStatus FileStatus { get; set; } = LinkedFileStatus.Loaded;

        public LinkedFileStatus GetLinkedFileStatus() => FileStatus;

        /// <summary>A link in a closed workset stays there.</summary>
        public void Unload(ISaveSharedCoordinatesCallback callback)
        {
            if (FileStatus != LinkedFileStatus.InClosedWorkset)
            {
                FileStatus = LinkedFileStatus.Unloaded;
            }
        }

        /// <summary>Loaded again when its file is there; not found otherwise.</summary>
        public LinkLoadResult Reload()
        {
            bool there = IsThere(Document, ExternalFile?.GetAbsolutePath());
            FileStatus = there ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
            return new LinkLoadResult(there ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound);
        }

        /// <summary>Loaded from another file when that file is there; unchanged otherwise.</summary>
        public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config)
        {
            if (!IsThere(Document, path))
            {
                return new LinkLoadResult(LinkLoadResultType.LinkNotFound);
            }

            ExternalFile = new ExternalFileReference(path.Path);
            FileStatus = LinkedFileStatus.Loaded;
            return new LinkLoadResult(LinkLoadResultType.LinkLoaded) { ElementId = Id };
        }

        /// <summary>A new link type for the file, named by it; in a transaction.</summary>
        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            document.CheckModifiable();

            if (!IsThere(document, path))
            {
                return new LinkLoadResult(LinkLoadResultType.LinkNotFound);
            }

            var type = document.Add(new RevitLinkType { Name = path.Path.Substring(path.Path.LastIndexOfAny(new[] { '/', '\\' }) + 1), ExternalFile = new ExternalFileReference(path.Path) });
            return new LinkLoadResult(LinkLoadResultType.LinkLoaded) { ElementId = type.Id };
        }

        private static bool IsThere(Document document, ModelPath path)
        {
            return path != null && !path.Empty
                && (File.Exists(path.Path) || document?.Application?.ModelFiles.ContainsKey(path.Path) == true);
        }
    }

    public partial class RevitLinkInstance
    {
        /// <summary>
        /// Places the link type; by shared coordinates only when its file is in the document's
        /// coordinate hierarchy.
        /// </summary>
        public static RevitLinkInstance Create(Document document, ElementId typeId, ImportPlacement placement)
        {
            document.CheckModifiable();

            if (!(document.GetElement(typeId) is RevitLinkType type))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a link type.");
            }

            if (placement == ImportPlacement.Shared && !document.SharesCoordinatesWith.Contains(type.ExternalFile?.GetAbsolutePath()?.Path ?? string.Empty))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The link has no shared coordinates with the host.");
            }

            return document.Add(new RevitLinkInstance(null) { TypeId = typeId, Name = type.Name });
        }
    }
}
