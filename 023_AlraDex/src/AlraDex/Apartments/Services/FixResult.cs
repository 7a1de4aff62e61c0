/*
 * Result of a fix run: on top of the shared operation counters, it holds the apartment entries and
 * the set of conflicting keys.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    public class FixResult : OperationResult
    {
        public List<ApartmentEntry> Entries { get; } = new List<ApartmentEntry>();
        public HashSet<string> Conflicts { get; } = new HashSet<string>(StringComparer.CurrentCulture);
    }
}
