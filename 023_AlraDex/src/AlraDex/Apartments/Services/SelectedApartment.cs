using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>Квартира окна «Выбрать квартиру»: её ID и все её помещения на всех уровнях.</summary>
    public class SelectedApartment
    {
        public string Key { get; set; }

        public List<Room> Rooms { get; set; } = new List<Room>();

        public string Text => (Key.Length == 0 ? "без ID" : Key) + " — помещений: " + Rooms.Count;

        /// <summary>
        /// Квартиры выделенных помещений: по ID квартиры вместе с помещениями других этажей;
        /// помещение без ID остаётся само по себе.
        /// </summary>
        public static List<SelectedApartment> Of(Document doc, IEnumerable<Room> picked, ApartmentsSettings settings)
        {
            string idParam = settings.ParamName(ApartmentParams.Id);
            return ApartmentIndex.Expand(doc, picked, settings)
                .GroupBy(r => (ParamService.GetText(r, idParam) ?? string.Empty).Trim(), StringComparer.CurrentCulture)
                .Select(g => new SelectedApartment { Key = g.Key, Rooms = g.ToList() })
                .ToList();
        }
    }
}
