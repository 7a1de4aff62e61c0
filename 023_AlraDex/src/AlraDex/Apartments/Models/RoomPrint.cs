namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Всё, что расчёту нужно знать о помещении, без привязки к ревиту.
    /// </summary>
    public struct RoomPrint
    {
        /// <summary>
        /// Null purpose and level become empty strings, so readers never null-check them. Other
        /// values are stored as given, without range checks.
        /// </summary>
        public RoomPrint(long id, string purpose, int kind, double factor, bool mezzanine, double area, string level)
        {
            Id = id;
            Purpose = purpose ?? string.Empty;
            Kind = kind;
            Factor = factor;
            Mezzanine = mezzanine;
            Area = area;
            Level = level ?? string.Empty;
        }

        /// <summary>Идентификатор элемента модели.</summary>
        public long Id { get; }

        /// <summary>Текст «Функциональное назначение».</summary>
        public string Purpose { get; }

        /// <summary>Скрытый код вида помещения: 0 жилое, 1 нежилое, 2 неотапливаемое.</summary>
        public int Kind { get; }

        /// <summary>Коэффициент из «TELRETIA_Коэффициент площади».</summary>
        public double Factor { get; }

        /// <summary>Антресоль: такое помещение в комнатность не идёт.</summary>
        public bool Mezzanine { get; }

        /// <summary>Площадь системного параметра «Площадь», кв. м.</summary>
        public double Area { get; }

        /// <summary>Имя уровня помещения: по нему сбор и расчёт ведут уровни квартиры.</summary>
        public string Level { get; }
    }
}
