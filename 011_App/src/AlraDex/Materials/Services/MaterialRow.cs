using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace AlraDex.Materials.Services
{
    /// <summary>Одна строка списка материалов: материал, его класс и число использований.</summary>
    public class MaterialRow : INotifyPropertyChanged
    {
        private string _name;
        private string _class;
        private int _uses;

        public ElementId Id { get; set; }

        public string Name
        {
            get { return _name; }
            set { _name = value; Notify(); Notify("Display"); }
        }

        public string Class
        {
            get { return _class; }
            set { _class = value; Notify(); Notify("Display"); }
        }

        /// <summary>Имя и, если задан, класс материала: так строка показана и так по ней ищут.</summary>
        public string Display
        {
            get { return string.IsNullOrEmpty(Class) ? Name : Name + " (" + Class + ")"; }
        }

        public int Uses
        {
            get { return _uses; }
            set { _uses = value; Notify(); }
        }

        /// <summary>Переносит в строку свежие данные того же материала.</summary>
        public void Update(MaterialRow fresh)
        {
            Name = fresh.Name;
            Class = fresh.Class;
            Uses = fresh.Uses;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify([CallerMemberName] string name = null)
        {
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
