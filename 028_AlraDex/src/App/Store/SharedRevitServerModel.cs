/*
 * Holds two static helpers. RevitCallerDetector walks the current stack and names the first frame
 * whose method looks like a Revit entry point: a method with an EventArgs-derived parameter from
 * an Autodesk.Revit namespace, or an instance method that implements one of the listed Revit
 * interfaces; the verdict for each method is cached under a lock. WindowCloseGuard marks a window
 * in a weak table before closing it, so Closing handlers can call IsWindowMarked to tell this
 * close from any other, and it removes the mark if the close was cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace App.Store
{
    /// <summary>Finds out whether the current call stack passes through a Revit entry point.</summary>
    public static class RevitCallerDetector
    {
        private const string RevitNamespace = "Autodesk.Revit.";

        private static readonly string[] EntryInterfaces =
        {
            "Autodesk.Revit.UI.IExternalCommand",
            "Autodesk.Revit.UI.IExternalApplication",
            "Autodesk.Revit.UI.IExternalEventHandler",
            "Autodesk.Revit.DB.IExternalDBApplication",
            "Autodesk.Revit.DB.IUpdater"
        };

        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by method handle; both true and false verdicts are cached.
        /// </summary>
        private static readonly Dictionary<RuntimeMethodHandle, bool> Known = new Dictionary<RuntimeMethodHandle, bool>();

        public static bool IsRevitCaller()
        {
            return GetRevitCallerName() != null;
        }

        /// <summary>
        /// Keeps this method as its own stack frame. Frames are walked from the innermost outward,
        /// so the nearest entry point wins.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetRevitCallerName()
        {
            StackFrame[] frames;
            try
            {
                // Passing false skips file and line information, which the walk does not need.
                frames = new StackTrace(false).GetFrames();
            }
            catch
            {
                return null;
            }

            if (frames == null) return null;

            foreach (var frame in frames)
            {
                MethodBase method;
                try
                {
                    method = frame == null ? null : frame.GetMethod();
                }
                catch
                {
                    continue;
                }

                if (method != null && IsRevitEntryPoint(method))
                    return GetMethodFullName(method);
            }

            return null;
        }

        public static bool IsRevitEntryPoint(MethodBase method)
        {
            if (method == null) return false;

            RuntimeMethodHandle handle;
            try
            {
                handle = method.MethodHandle;
            }
            catch
            {
                // Without a handle the method cannot be cached, so it is inspected on every call.
                return InspectMethod(method);
            }

            lock (Gate)
            {
                bool known;
                if (Known.TryGetValue(handle, out known))
                    return known;
            }

            // Inspection runs outside the lock, so two threads may both inspect the same method;
            // they store the same verdict.
            var result = InspectMethod(method);
            lock (Gate)
            {
                Known[handle] = result;
            }
            return result;
        }

        public static string GetMethodFullName(MethodBase method)
        {
            if (method == null) return string.Empty;

            try
            {
                var type = method.DeclaringType;
                // Example: method Execute on type Ns.Cmd gives "Ns.Cmd.Execute".
                return (type == null ? string.Empty : type.FullName + ".") + method.Name;
            }
            catch
            {
                return method.Name;
            }
        }

        private static bool InspectMethod(MethodBase method)
        {
            try
            {
                foreach (var parameter in method.GetParameters())
                {
                    var type = parameter.ParameterType;
                    // Example: a handler whose parameter type derives from EventArgs and sits in a
                    // namespace starting "Autodesk.Revit." counts as an entry point.
                    if (type != null && typeof(EventArgs).IsAssignableFrom(type) &&
                        (type.Namespace ?? string.Empty).StartsWith(RevitNamespace, StringComparison.Ordinal))
                        return true;
                }

                var info = method as MethodInfo;
                var declaring = method.DeclaringType;
                // Constructors (not MethodInfo), static methods and methods declared on interfaces
                // cannot be interface implementations here, so they are rejected.
                if (info == null || declaring == null || method.IsStatic || declaring.IsInterface)
                    return false;

                foreach (var iface in declaring.GetInterfaces())
                {
                    if (Array.IndexOf(EntryInterfaces, iface.FullName) < 0) continue;

                    // TargetMethods lists the class's methods that implement the interface, so a
                    // matching handle means this method implements one of its members.
                    foreach (var target in declaring.GetInterfaceMap(iface).TargetMethods)
                        if (target != null && target.MethodHandle == info.MethodHandle)
                            return true;
                }
            }
            catch { }

            return false;
        }
    }

    /// <summary>Closes a window while marking it, so handlers can tell a programmatic close.</summary>
    public static class WindowCloseGuard
    {
        private static readonly ConditionalWeakTable<Window, object> Marked = new ConditionalWeakTable<Window, object>();
        private static readonly object Mark = new object();

        public static void CloseMarkedWindow(Window window)
        {
            if (window == null) return;

            lock (Marked)
            {
                // Remove comes before Add because Add throws when the key is already present.
                Marked.Remove(window);
                Marked.Add(window, Mark);
            }

            var cancelled = false;
            // Subscribed after the handlers already attached, so it reads Cancel as they left it.
            CancelEventHandler handler = (sender, e) => cancelled = e.Cancel;
            window.Closing += handler;
            try
            {
                window.Close();
            }
            finally
            {
                window.Closing -= handler;
                // If the close went ahead, the mark stays; the weak table drops it once the window
                // is collected.
                if (cancelled)
                {
                    lock (Marked)
                    {
                        Marked.Remove(window);
                    }
                }
            }
        }

        public static bool IsWindowMarked(Window window)
        {
            if (window == null) return false;

            lock (Marked)
            {
                object mark;
                return Marked.TryGetValue(window, out mark);
            }
        }
    }
}
