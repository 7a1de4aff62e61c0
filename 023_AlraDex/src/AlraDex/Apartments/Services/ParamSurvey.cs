using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    // Состояние одного параметра из набора и расчёт статуса.
    public class ParamState
    {
        public ParamDef Def { get; set; }      // null для параметра вне набора

        // Имя, по которому параметр ищется в проекте. Обычно совпадает с Def.Name.
        public string Name { get; set; }

        public ParamSource Source { get; set; }     // источник при настройке, если есть
        public string AbsentProfileName { get; set; }
        public RoomParamInfo Info { get; set; }     // null — параметра нет в проекте
        public bool Present => Info != null;
        public bool ReadOnly => Info != null && Info.ReadOnly;
        public bool NotNeeded { get; set; }           // «Номер» без источника

        public ParamFit Fit { get; set; }
        public string FitNote { get; set; }

        // Значения одно на все экземпляры группы.
        public bool SameInGroups { get; set; }

        // Параметр создан кнопкой «Создать недостающие».
        public bool Ours { get; set; }
        public bool CanRecreate { get; set; }

        // Совпадает ли имя параметра в проекте с именем, по которому записывает AlraDex.
        public bool OwnName => Def != null && string.Equals((Name ?? string.Empty).Trim(), Def.Name, StringComparison.Ordinal);

        /// <summary>
        /// A parameter marked NotNeeded is never counted as missing, even when it is required and
        /// absent.
        /// </summary>
        public bool CountsAsMissing => Def != null && Def.Required && !Present && !NotNeeded;

        /// <summary>
        /// The checks run in priority order, so only the first state that applies is shown. For
        /// example, a read-only parameter of the wrong type shows "только чтение".
        /// </summary>
        public string Status
        {
            get
            {
                if (NotNeeded) return "не нужен";
                if (!Present) return Def != null && Def.Required ? "нет в проекте" : "нет, пропускается";
                if (ReadOnly) return "только чтение";
                if (Fit == ParamFit.Wrong) return "не тот тип";
                if (SameInGroups) return "одинаков в группах";
                if (Fit == ParamFit.Lossy) return "есть, тип другой";
                return "есть";
            }
        }

        // Ключ окраски строки.
        public string StateKind
        {
            get
            {
                if (NotNeeded) return "off";
                if (!Present) return Def == null || !Def.Required ? "absent" : "missing";
                // Lossy counts as "ok" here, even though Status and StatusHint still report the
                // type mismatch.
                return ReadOnly || Fit == ParamFit.Wrong || SameInGroups ? "warn" : "ok";
            }
        }

        public string StatusHint
        {
            get
            {
                if (NotNeeded)
                    return "Номер помещения пишется в системный параметр «Номер»: так задано в «Настройках».";
                if (!Present)
                {
                    // A missing parameter under a name other than the AlraDex one gets this hint
                    // before the Required check, because the create button would not add it.
                    if (!OwnName)
                        return "Параметра «" + Name + "» в проекте нет. «Создать недостающие» добавляет только параметры AlraDex: свяжите ключ с параметром проекта или впишите имя «" + (Def != null ? Def.Name : string.Empty) + "».";
                    if (Def != null && Def.Required)
                        return "Создайте кнопкой «Создать недостающие» или свяжите с параметром проекта.";
                    if (Def == null || Def.Group != ParamGroup.PerLevel)
                        return "Пока параметра нет, операции пропускают это значение.";
                    return "Пока параметра нет, значение пропускается. Создаётся с галочкой «и параметры по уровням».";
                }
                if (ReadOnly)
                    return "В этот параметр значение не записать. Свяжите ключ с другим параметром.";
                if (Fit == ParamFit.Wrong)
                    return Capital(FitNote) + ". Свяжите ключ с параметром подходящего типа.";
                if (SameInGroups)
                {
                    if (CanRecreate) return "Значения одинаковы во всех экземплярах группы. Пересоздайте параметр с типом «Денежная единица».";
                    if (!Ours) return "Значения одинаковы во всех экземплярах группы. Это не параметр AlraDex: разрешите разные значения кнопкой выше или пересоздайте его вручную.";
                    return "Значения одинаковы во всех экземплярах группы. Разрешите разные значения кнопкой выше.";
                }

                var note = Info != null && !string.IsNullOrEmpty(Info.TypeLabel) ? "Тип в проекте: " + Info.TypeLabel + "." : null;
                // У «чужого» параметра имя общее, но он не тот: его и подписывают.
                string collision = OwnName && !Ours ? " Имя как у параметра AlraDex, но это другой параметр: спецификации и марки с параметром AlraDex его не увидят." : string.Empty;
                if (Fit == ParamFit.Lossy)
                    return Capital(FitNote) + "." + (note != null ? " " + note : string.Empty) + collision;
                return (note ?? "Параметр есть у помещений.") + collision;
            }
        }

        // Текст с заглавной буквы.
        static string Capital(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return char.ToUpper(text[0], CultureInfo.CurrentCulture) + text.Substring(1);
        }
    }

    // Что известно о параметрах помещений проекта.
    public class ParamSurvey
    {
        public bool NoRooms { get; set; }
        public bool ApartmentRoomsInGroups { get; set; }
        /// <summary>
        /// Keys are matched by the current culture's rules, so lookups and sorting can differ
        /// between locales.
        /// </summary>
        public Dictionary<string, RoomParamInfo> Infos { get; } = new Dictionary<string, RoomParamInfo>(StringComparer.CurrentCulture);

        // Параметр проекта по имени.
        public RoomParamInfo Find(string name)
        {
            // A null or blank name returns null without a lookup. Other names are trimmed, so
            // padded names still match their key.
            if (string.IsNullOrWhiteSpace(name)) return null;
            RoomParamInfo info;
            return Infos.TryGetValue(name.Trim(), out info) ? info : null;
        }

        // Имена всех параметров помещений проекта по алфавиту.
        public List<string> Names()
        {
            return Infos.Keys
                .OrderBy(n => n, StringComparer.CurrentCulture)
                .ToList();
        }

        // Имена записываемых параметров проекта, подходящих по типу.
        public List<string> Choices(ParamKind kind)
        {
            // Lossy fits are left out, and only exact Ok fits on writable, non-built-in parameters
            // are offered.
            return Infos.Values
                .Where(i => !i.ReadOnly && !i.BuiltIn && ParamFits.Check(kind, i, out _) == ParamFit.Ok)
                .Select(i => i.Name)
                .OrderBy(n => n, StringComparer.CurrentCulture)
                .ToList();
        }
    }
}
