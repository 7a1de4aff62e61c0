namespace AlraDex.Updater
{
    using System;

    /// <summary>
    /// Подавление «дребезга» колбэка прогресса: пропускает только смену операции, пик 100%
    /// и не чаще заданного интервала. Состояние храним между вызовами, время приходит
    /// аргументом (удобно для тестов без стенных часов).
    /// </summary>
    internal sealed class ProgressThrottle
    {
        private readonly TimeSpan _minInterval;
        private ProgressStage? _lastStage;
        private string _lastProduct;
        private string _lastVersion;
        /// <summary>
        /// MinValue makes the first call pass on the interval test as well, so the first event is
        /// always shown.
        /// </summary>
        private DateTime _lastAt = DateTime.MinValue;

        public ProgressThrottle(TimeSpan minInterval)
        {
            _minInterval = minInterval;
        }

        /// <summary>
        /// Показывать ли это событие: да, если сменилась операция (продукт/версия/стадия) —
        /// показывается всегда; на том же «горячем» пути — не чаще <see cref="_minInterval"/>,
        /// за исключением пика 100%, который всегда проходит.
        /// </summary>
        public bool ShouldShow(string product, string version, ProgressStage stage, int? percent, DateTime now)
        {
            // A null product on the first call still counts as changed because _lastStage starts
            // null.
            bool changed = _lastProduct != product || _lastVersion != version
                           || _lastStage != stage;
            bool peak = percent.HasValue && percent.Value >= 100;
            // Every shown event resets the timer, so a stage change or a 100% peak also delays the
            // next ordinary update by the full interval.
            if (changed || peak || (now - _lastAt >= _minInterval)) {
                _lastAt = now;
                _lastStage = stage;
                _lastProduct = product;
                _lastVersion = version;
                return true;
            }
            return false;
        }
    }
}
