using System;
using AlraDex.Core;

namespace AlraDex.ModelExport.Services
{
    /// <summary>
    /// Подсказка пользователю рядом с ошибкой: сначала она отвечает, как решить эту модель, а обсуждение
    /// причины в чате идёт параллельно. Когда сама причина в коде, подсказка берётся отсюда, а не из текста ошибки,
    /// иначе пользователь получает безлико разрешающее «писать в чат».
    /// </summary>
    public sealed class ExportFailure : InvalidOperationException
    {
        /// <summary>
        /// Advice shown next to the error; null or blank means the hint falls back to
        /// ExportHints.For.
        /// </summary>
        public string Hint { get; }

        public ExportFailure(string message, string hint, Exception inner = null) : base(message, inner)
        {
            Hint = hint;
        }
    }

    public static class ExportHints
    {
        public const string Generic = "Повторите выгрузку этой модели. Если ошибка та же, откройте модель в Revit вручную: "
            + "не открывается и там, значит дело в самой модели, а если открывается, напишите в чат поддержки и приложите файл diagnostics.log из папки %APPDATA%\\AlraDex.";

        public static string For(Exception ex)
        {
            if (ex == null) return string.Empty;
            // The inner exception chain is walked, so a wrapped ExportFailure still supplies its
            // own hint; the outermost non-blank hint wins.
            for (var current = ex; current != null; current = current.InnerException)
            {
                var info = current as ExportFailure;
                if (info != null && !string.IsNullOrWhiteSpace(info.Hint)) return info.Hint;
            }
            // Причина уже названа словами с советом: к ней отдельный совет не добавлялся бы, получилось бы одно и то же дважды
            return RevitErrors.IsKnown(ex) ? string.Empty : Generic;
        }
    }
}
