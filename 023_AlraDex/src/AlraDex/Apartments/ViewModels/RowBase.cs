using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>
    /// Base of the window's table rows: change notification, and numbers shown and read in the
    /// current culture.
    /// </summary>
    public abstract class RowBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Notify([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>A number as shown in a cell: current culture, no trailing zeros.</summary>
        protected static string Text(double value)
        {
            return value.ToString("0.####", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// A typed number, with a comma or a point; empty or unreadable text gives the default, and
        /// the result is kept between min and max.
        /// </summary>
        protected static double Parse(string text, double def, double min, double max)
        {
            string value = (text ?? string.Empty).Trim();
            double number;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number)
                && !double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return def;
            return Math.Max(min, Math.Min(max, number));
        }
    }
}
