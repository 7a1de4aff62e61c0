using System;

namespace AlraDex.Core.Watch
{
    /// <summary>Что сторожу делать с одним поступившим событием — алгоритм решения без элементов
    /// интерфейса и без часов, чтобы его ход можно было испытывать.</summary>
    public enum DeliveryStep
    {
        /// <summary>Нечего делать: событий не копилось или доставка уже отправлена.</summary>
        Idle,
        /// <summary>Ещё копится: пауза после последнего события не вышла.</summary>
        Wait,
        /// <summary>Доставка занята или окно не готово.</summary>
        Blocked,
        /// <summary>Можно доставлять сразу.</summary>
        Deliver,
        /// <summary>Окно не на переднем плане — ждать возврата к нему.</summary>
        Return,
        /// <summary>Пора проверить, касаются ли изменения окна (см. <see cref="DeliveryPlan.Checks"/>).</summary>
        Check,
    }

    /// <summary>
    /// План доставки: когда обновлять окно после изменений модели.
    /// </summary>
    public sealed class DeliveryPlan
    {
        public DeliveryPlan(WatchMode mode)
        {
            Mode = mode;
            Chosen = mode;
        }
        /// <summary>Доставка дольше этого переводит сторожа в режим «только при возврате».</summary>
        public static readonly TimeSpan SlowLimit = TimeSpan.FromMilliseconds(250d);
        /// <summary>Сколько копить правку до доставки.</summary>
        public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(300d);

        /// <summary>Обмен с моделью считается потерянным, если занятость длится дольше BusyLimit;
        /// тогда занятость снимается.</summary>
        public bool ExchangeLost(System.DateTime now)
        {
            // e.g. busy since 12:00, now 12:10 or later: the exchange is presumed lost and Busy
            // clears.
            if (!BusySince.HasValue || now - BusySince.Value < BusyLimit) return false;
            BusySince = null;
            return true;
        }

        /// <summary>Дольше этого один обмен с моделью не длится.</summary>
        public static readonly TimeSpan BusyLimit = TimeSpan.FromMinutes(10d);

        /// <summary>Текущий режим сторожа; после медленной доставки — OnReturn.</summary>
        public WatchMode Mode { get; private set; }

        /// <summary>Режим, выбранный при создании.</summary>
        public WatchMode Chosen { get; }

        /// <summary>Нужна ли проверка изменений перед ожиданием возврата к окну.</summary>
        public bool Checks { get; set; }
        /// <summary>Проверка показала, что изменения касаются окна.</summary>
        public bool Relevant { get; private set; }

        /// <summary>С какого момента идёт обмен с моделью; null — обмена нет.</summary>
        public System.DateTime? BusySince { get; private set; }
        public void ExchangeStarted(System.DateTime now) { BusySince = now; }
        public void ExchangeEnded() { BusySince = null; }

        public System.DateTime LastChange { get; private set; }
        /// <summary>Есть накопленные изменения, ещё не доставленные.</summary>
        public bool Pending { get; private set; }
        public bool Posted { get; private set; }
        /// <summary>Доставка занята обменом с моделью.</summary>
        public bool Busy { get { return BusySince.HasValue; } }
        public void Changed(DateTime now) { Pending = true; LastChange = now; }
        /// <summary>
        /// Returning matters only while changes are pending; otherwise it is ignored.
        /// </summary>
        public void Returned() { if (Pending) ReturnedTo = true; }

        /// <summary>К окну вернулись, пока изменения копились.</summary>
        public bool ReturnedTo { get; private set; }

        /// <summary>Копится, доставка свободна и пауза после последнего события вышла.</summary>
        public bool Due(DateTime now)
        {
            return Pending && !Busy && now - LastChange >= Pause;
        }

        public DeliveryStep Next(DateTime now, bool ready, bool inFront)
        {
            // Posted blocks a second delivery or check until Dropped, Checked or Delivered clears
            // it.
            if (!Pending || Posted) return DeliveryStep.Idle;
            if (Busy) return DeliveryStep.Blocked;
            // Each Changed call restarts the 300 ms pause, so a burst of edits is delivered once.
            if (now - LastChange < Pause) return DeliveryStep.Wait;
            if (!ready) return DeliveryStep.Blocked;
            if (Mode == WatchMode.OnReturn && !inFront && !ReturnedTo)
                return !Checks || Relevant ? DeliveryStep.Return : DeliveryStep.Check;
            return DeliveryStep.Deliver;
        }

        public void MarkPosted() { Posted = true; ReturnedTo = false; }
        public void Dropped() { Posted = false; }

        /// <summary>Проверка изменений отправлена.</summary>
        public void MarkChecking() { Posted = true; }

        /// <summary>Проверка закончена; relevant — изменения касаются окна.</summary>
        public void Checked(bool relevant)
        {
            Posted = false;
            if (relevant) Relevant = true;
        }

        /// <summary>
        /// Pending clears on take, so Changed arriving during delivery sets it again and triggers
        /// another round.
        /// </summary>
        public void Taken() { Pending = false; ReturnedTo = false; Relevant = false; }

        /// <summary>Доставка выполнена за took. Возвращает true, если режим
        /// перешёл в «только при возврате» (стоит сказать это).</summary>
        public bool Delivered(TimeSpan took)
        {
            Posted = false;
            // e.g. took 250 ms or more switches to OnReturn once; Slowed stays true and the mode
            // never returns to Chosen.
            if (took < SlowLimit || Mode == WatchMode.OnReturn) return false;
            Mode = WatchMode.OnReturn;
            Slowed = true;
            return true;
        }

        public bool Slowed { get; private set; }

        /// <summary>Содержимое окна перечитано целиком: накопленное больше не нужно.</summary>
        public void Reloaded()
        {
            Pending = false; ReturnedTo = false; Relevant = false;
        }
    }
}
