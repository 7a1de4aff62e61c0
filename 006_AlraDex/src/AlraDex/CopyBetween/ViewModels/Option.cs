/*
 * Pairs a value with its display text, and ToString returns that text so controls that call
 * ToString show it.
 */
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using AlraDex.CopyBetween.Models;
using AlraDex.CopyBetween.Services;

namespace AlraDex.CopyBetween.ViewModels
{
    public class Option<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }
        public Option(T value, string display) { Value = value; Display = display; }
        public override string ToString() => Display;
    }
}
