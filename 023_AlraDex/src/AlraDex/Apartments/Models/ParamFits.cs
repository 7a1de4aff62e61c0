/*
 * Decides whether an existing project parameter can receive values of a given ParamKind, and
 * returns Ok, Lossy (written, but fractions are lost or the value becomes text) or Wrong (the
 * stored value would be wrong or rejected). RoomParamInfo is a snapshot of the parameter, and
 * Check reads only its Storage, IsMeasured, IsArea and IsYesNo. For a non-Ok result, the out note
 * explains why in user-facing text.
 */
using Autodesk.Revit.DB;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Сведения об одном параметре проекта, ровно столько, сколько нужно
    /// для проверки записи. В чистый слой отдельно от ревита, чтобы считался без него.
    /// </summary>
    public class RoomParamInfo
    {
        public string Name { get; set; }
        public ParamStorage Storage { get; set; }

        /// <summary>Единицы помещения: метры квадратные или нет.</summary>
        public bool IsArea { get; set; }
        public bool IsCurrency { get; set; }

        /// <summary>Переключатель «да/нет».</summary>
        public bool IsYesNo { get; set; }

        /// <summary>Параметр с единицами: длина, площадь, объём и так далее.</summary>
        public bool IsMeasured { get; set; }
        public bool ReadOnly { get; set; }
        public bool BuiltIn { get; set; }
        public bool Shared { get; set; }

        /// <summary>GUID, если параметр общий.</summary>
        public Guid Guid { get; set; }

        /// <summary>По группам подспецификаций: одинаковое, разное или неизвестно.</summary>
        public bool? VariesInGroups { get; set; }

        /// <summary>Человеческая метка типа для сообщений, например «Да/нет».</summary>
        public string TypeLabel { get; set; }
    }

    /// <summary>
    /// Пригодность параметра проекта под нужный вид значения.
    /// </summary>
    public static class ParamFits
    {
        public static ParamFit Check(ParamKind kind, RoomParamInfo info, out string note)
        {
            note = null;
            // With no information about the parameter there is nothing to object to, so the result
            // is Ok with a null note.
            if (info == null)
                return ParamFit.Ok;

            // Параметр-ссылка на элемент тут вообще лишний.
            if (info.Storage == ParamStorage.None || info.Storage == ParamStorage.ElementId)
            {
                note = "параметр хранит ссылку на элемент, а сюда пишутся текст и числа";
                return ParamFit.Wrong;
            }

            // "Measured" applies only to Double storage, so an Integer or Text parameter is never
            // treated as having units, whatever IsMeasured says.
            bool measured = info.Storage == ParamStorage.Double && info.IsMeasured;

            switch (kind)
            {
                case ParamKind.Text:
                    if (info.Storage == ParamStorage.Text)
                        return ParamFit.Ok;
                    note = "параметр числовой, а сюда пишется текст: нечисловые значения не запишутся";
                    return ParamFit.Wrong;

                case ParamKind.Area:
                    // For Area, a unitless or area Double is Ok; a Double with other units is Wrong.
                    if (info.Storage == ParamStorage.Double && (!measured || info.IsArea))
                        return ParamFit.Ok;
                    // Example: kind Area with a Double length parameter gives measured = true and
                    // IsArea = false, so the check above fails and the result is Wrong.
                    if (measured)
                    {
                        note = "параметр другой величины, площадь запишется не в тех единицах";
                        return ParamFit.Wrong;
                    }
                    // An Integer target keeps only the whole part of an area such as 12.7.
                    if (info.Storage == ParamStorage.Integer)
                    {
                        note = "параметр целый, дробная часть площади потеряется";
                        return ParamFit.Lossy;
                    }
                    // Any other storage that reaches this point, such as Text, still accepts the
                    // area, but only as a string.
                    note = "площадь запишется текстом";
                    return ParamFit.Lossy;

                case ParamKind.Number:
                    // Only a Double with no units and no area flag passes, so even an area-flagged
                    // Double that is not marked measured is Wrong here.
                    if (info.Storage == ParamStorage.Double && !measured && !info.IsArea)
                        return ParamFit.Ok;
                    if (info.Storage == ParamStorage.Double)
                    {
                        note = "параметр с единицами измерения, число запишется не тем значением";
                        return ParamFit.Wrong;
                    }
                    if (info.Storage == ParamStorage.Integer)
                    {
                        // A yes/no parameter is Integer storage that accepts only 0 and 1, so a
                        // general number is Wrong for it, while a plain integer only rounds and is
                        // Lossy.
                        note = info.IsYesNo
                            ? "параметр да/нет принимает только 0 и 1"
                            : "параметр целый, дробные значения округлятся";
                        return info.IsYesNo ? ParamFit.Wrong : ParamFit.Lossy;
                    }
                    note = "число запишется текстом";
                    return ParamFit.Lossy;

                case ParamKind.Integer:
                    // A plain Integer fits exactly; a yes/no Integer is handled just below.
                    if (info.Storage == ParamStorage.Integer && !info.IsYesNo)
                        return ParamFit.Ok;
                    if (info.Storage == ParamStorage.Integer)
                    {
                        note = "параметр да/нет принимает только 0 и 1";
                        return ParamFit.Wrong;
                    }
                    // A unitless, non-area Double holds any integer value exactly, so it is also
                    // Ok.
                    if (info.Storage == ParamStorage.Double && !measured && !info.IsArea)
                        return ParamFit.Ok;
                    if (info.Storage == ParamStorage.Double)
                    {
                        note = "параметр с единицами измерения, число запишется не тем значением";
                        return ParamFit.Wrong;
                    }
                    note = "число запишется текстом";
                    return ParamFit.Lossy;

                case ParamKind.YesNo:
                    // For YesNo, any Integer storage is Ok, including a plain integer that is not
                    // marked yes/no, because the flag is written as 0 or 1.
                    if (info.Storage == ParamStorage.Integer)
                        return ParamFit.Ok;
                    if (info.Storage == ParamStorage.Double && !measured && !info.IsArea)
                        return ParamFit.Ok;
                    if (info.Storage == ParamStorage.Double)
                    {
                        note = "параметр с единицами измерения, отметка запишется не тем значением";
                        return ParamFit.Wrong;
                    }
                    note = "отметка запишется текстом «1» или «0»";
                    return ParamFit.Lossy;
            }

            // Reached only for a kind that none of the cases handle, and it returns Ok with a null
            // note.
            return ParamFit.Ok;
        }
    }
}
