using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;

namespace AlraDex.Apartments.Revit
{
    /// <summary>
    /// Настройки квартирографии для одного документа: файл профиля и связка параметров модели.
    /// </summary>
    public class Store
    {
        public ApartmentsSettings Settings { get; private set; }

        public Document Document { get; private set; }

        public static Store Load(Document doc)
        {
            ApartmentsSettings settings = ApartmentsSettings.Load();
            ParamService.Resolve(doc, settings);
            return new Store { Settings = settings, Document = doc };
        }
    }
}
