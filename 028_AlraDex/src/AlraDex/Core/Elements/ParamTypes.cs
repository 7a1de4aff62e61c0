/*
 * Reads a parameter definition's data type as a ForgeTypeId and classifies it against SpecTypeId
 * constants or turns it into a display label. Every method swallows exceptions and returns a
 * neutral value (null, false or an empty string) for null input or a failing API call. So callers
 * never need a try around them, and an unreadable type is treated as not matching. DataType output
 * can be passed straight to IsMeasurable.
 */
using System;
using Autodesk.Revit.DB;

namespace AlraDex.Core.Elements
{
    /// <summary>
    /// Разбор типа параметра через Forge Type Id.
    /// </summary>
    public static class ParamTypes
    {
        /// <summary>Тип параметра определения; в Revit 2025+ возвращается через GetDataType().</summary>
        public static ForgeTypeId DataType(Definition definition)
        {
            if (definition == null)
            {
                return null;
            }

            try
            {
                var type = definition.GetDataType();
                // An empty TypeId is mapped to null, so callers only need a null check.
                return type != null && !string.IsNullOrEmpty(type.TypeId) ? type : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Текстовый параметр.</summary>
        public static bool IsText(Definition definition)
        {
            if (definition == null)
            {
                return false;
            }

            try
            {
                // A null data type or a throwing call yields false, so unreadable definitions
                // count as not text.
                return definition.GetDataType() == SpecTypeId.String.Text;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Флаг «Да/Нет».</summary>
        public static bool IsYesNo(Definition definition)
        {
            if (definition == null)
            {
                return false;
            }

            try
            {
                return definition.GetDataType() == SpecTypeId.Boolean.YesNo;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Целое число без единиц.</summary>
        public static bool IsInteger(Definition definition)
        {
            if (definition == null)
            {
                return false;
            }

            try
            {
                return definition.GetDataType() == SpecTypeId.Int.Integer;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Параметр с измеримыми размерностями (длина, площадь, объём, масса, уклон, угол...).</summary>
        public static bool IsMeasurable(ForgeTypeId type)
        {
            // Null or empty ids are rejected before UnitUtils is asked.
            if (type == null || string.IsNullOrEmpty(type.TypeId))
            {
                return false;
            }

            try
            {
                return UnitUtils.IsMeasurableSpec(type);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Человекочитаемое имя типа данных для колонки таблицы редактора.</summary>
        public static string TypeLabel(Definition definition)
        {
            if (definition == null)
            {
                return string.Empty;
            }

            try
            {
                var type = definition.GetDataType();
                // Empty when there is no type or LabelUtils gives null, so the table cell is never
                // null.
                return type == null ? string.Empty : (LabelUtils.GetLabelForSpec(type) ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
