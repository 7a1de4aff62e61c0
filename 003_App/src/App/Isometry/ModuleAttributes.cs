/*
 * Declares two attributes: one stores an integer on a module, allowed once and not inherited; the
 * other is a parameterless marker, applied to both.
 */
using System;

namespace App.Isometry
{
    [MarkerAttribute]
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class ModuleVersionAttribute : Attribute
    {
        public readonly int Version;
        public ModuleVersionAttribute(int n) { Version = n; }
    }

    [MarkerAttribute]
    internal sealed class MarkerAttribute : Attribute
    {
        public MarkerAttribute() { }
    }
}
