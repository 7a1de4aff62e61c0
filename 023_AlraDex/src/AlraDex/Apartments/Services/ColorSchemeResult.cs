using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    /// <summary>Результат окраски: что сделали и что в это время сломалось.</summary>
    public class ColorSchemeResult
    {
        /// <summary>Выполнена ли команда.</summary>
        public bool Done { get; set; }

        /// <summary>Пояснение, если <see cref="Done"/> не <c>true</c>.</summary>
        public string Message { get; set; }

        /// <summary>Число квартир.</summary>
        public int Apartments { get; set; }

        /// <summary>Применена ли цветовая схема.</summary>
        public bool Applied { get; set; }

        /// <summary>Сбои, возникшие по ходу выполнения.</summary>
        public List<string> Failures { get; } = new List<string>();
    }
}
