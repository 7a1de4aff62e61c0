using System;

namespace AlraDex.Updater
{
    /// <summary>
    /// Геометрия всплывашки: прилипание к нижнему правому углу рабочей области монитора, в которой
    /// сейчас курсор, — чистая математика для тестов, без обращения к системным метрикам.
    /// </summary>
    internal static class ToastPlacement
    {
        /// <summary>Зазор до края рабочей области, иначе окно лежит впритык к панели задач.</summary>
        public const double EdgeMargin = 4.0;

        /// <summary>
        /// Размещение окна в нижнем правом углу. Ширину ограничивает рабочая область монитора,
        /// иначе всплывашка на прижатом к левому краю экране уехала бы за его пределы.
        /// </summary>
        public static Rect Corner(Rect workArea, double width, double height)
        {
            // Example: work area right 1920, bottom 1040, toast 360 by 120 gives left 1556, top
            // 916.
            double left = workArea.Right - EdgeMargin - width;
            double top = workArea.Bottom - EdgeMargin - height;
            // Only the left edge is clamped; a toast taller than the work area can still extend
            // above its top.
            if (left < workArea.Left) left = workArea.Left;   // не вылезем за пределы монитора
            // Rect takes right and bottom edges, not width and height, so they are computed from
            // left and top.
            return new Rect(left, top, left + width, top + height);
        }

        /// <summary>Прямоугольник в пикселах экрана.</summary>
        public struct Rect
        {
            public double Left, Top, Right, Bottom;
            public Rect(double left, double top, double right, double bottom)
            { Left = left; Top = top; Right = right; Bottom = bottom; }
            public double Width { get { return Right - Left; } }
            public double Height { get { return Bottom - Top; } }
        }
    }

    /// <summary>
    /// Уместна ли всплывашка демона: присутствие пользователя и бюджеты ожидания.
    /// Чистая математика для тестов.
    /// </summary>
    internal static class ToastPresence
    {
        /// <summary>Сколько времени с последнего ввода пользователь считается присутствующим.</summary>
        public static readonly TimeSpan Threshold = TimeSpan.FromSeconds(2);

        /// <summary>Env-переопределение бюджета присутствия в секундах (для теста без многоминутной выдержки).</summary>
        public const string BudgetOverrideVariable = "ALRADEX_TOAST_PRESENCE_BUDGET_S";

        /// <summary>Env-переопределение бюджета ожидания (для теста без минутной выдержки).</summary>
        public const string AvailableBudgetOverrideVariable = "ALRADEX_TOAST_AVAILABLE_BUDGET_S";

        public static bool IsUserPresent(TimeSpan sinceLastInput)
        {
            // Input exactly two seconds ago still counts as present.
            return sinceLastInput <= Threshold;
        }

        /// <summary>Бюджет присутствия: по умолчанию 10 минут, переопределяется из окружения.</summary>
        public static TimeSpan PresenceBudget
        {
            get { return ReadBudget(BudgetOverrideVariable, TimeSpan.FromMinutes(10)); }
        }

        /// <summary>Бюджет ожидания: по умолчанию 1 минута, переопределяется из окружения.</summary>
        public static TimeSpan AvailableBudget
        {
            get { return ReadBudget(AvailableBudgetOverrideVariable, TimeSpan.FromMinutes(1)); }
        }

        /// <summary>Бюджет-переопределение из окружения; пусто/не число/≤0 — резервный.</summary>
        private static TimeSpan ReadBudget(string variable, TimeSpan fallback)
        {
            var raw = Environment.GetEnvironmentVariable(variable);
            double seconds;
            // The value is parsed with invariant culture so a decimal point works regardless of
            // the user's locale; zero, negative or unparsable values use the default.
            if (!string.IsNullOrEmpty(raw)
                && double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out seconds)
                && seconds > 0)
            {
                return TimeSpan.FromSeconds(seconds);
            }
            return fallback;
        }

        /// <summary>Бюджет исчерпан: накопленное присутствие не меньше бюджета.</summary>
        public static bool BudgetExhausted(TimeSpan accumulatedPresence, TimeSpan budget)
        {
            // Reaching the budget exactly already counts as exhausted.
            return accumulatedPresence >= budget;
        }
    }
}
