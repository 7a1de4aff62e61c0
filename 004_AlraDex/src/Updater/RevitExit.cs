namespace AlraDex.Updater
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Ожидание закрытия запустившего обновление Revit'а перед продолжением обновления.
    /// </summary>
    internal static class RevitExit
    {
        /// <summary>
        /// <c>--pid=&lt;n&gt;</c> или <c>--pid &lt;n&gt;</c> (так запускает расширение) или <c>null</c>, если его нет
        /// (или он не положителен).
        /// </summary>
        public static int? ParsePid(string[] args)
        {
            if (args == null) {
                return null;
            }
            for (int i = 0; i < args.Length; i++) {
                string a = args[i] == "--pid" && i + 1 < args.Length ? "--pid=" + args[i + 1] : args[i];
                int pid;
                if (a != null && a.StartsWith("--pid=", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(a.Substring("--pid=".Length), out pid) && pid > 0) {
                    return pid;
                }
            }
            return null;
        }

        /// <summary>Максимум ждать закрытия Revit'а — страховка от зависания навсегда.</summary>
        public static readonly TimeSpan ExitTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Ждать выхода процесса <paramref name="pid"/> (не больше <paramref name="timeout"/>). Возвращает
        /// <c>true</c>, если за срок дождались, <c>false</c> — за срок не закрыли.
        /// Процесса уже нет (закрыли раньше) — <c>true</c>. Процесс — это мы сами или запущен позже
        /// <paramref name="signaledAt"/> (pid переиспользован) — сразу <c>true</c>.
        /// </summary>
        public static bool WaitForExit(int pid, TimeSpan timeout, DateTime signaledAt)
        {
            Process p;
            try {
                // GetProcessById throws when no such process exists, which is read as already
                // closed.
                p = Process.GetProcessById(pid);
            } catch {
                return true; // уже вышел
            }
            using (p) {
                try {
                    using (Process self = Process.GetCurrentProcess()) {
                        if (p.Id == self.Id) {
                            return true; // это наш собственный процесс: ждать нельзя
                        }
                    }
                    // A process that started after the signal cannot be the Revit that asked for
                    // the update, so its pid was reused.
                    if (p.StartTime > signaledAt) {
                        return true; // pid переиспользован новым процессом
                    }
                } catch {
                    // StartTime недоступен — ждём как обычно
                }
                try {
                    // The timeout is clamped to int.MaxValue milliseconds; 30 minutes is 1 800 000
                    // ms, well inside that range.
                    return p.WaitForExit((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds));
                } catch {
                    return true; // процесс успел уйти
                }
            }
        }

        /// <summary>
        /// Сколько <em>других</em> процессов с этим именем живо в текущей сессии
        /// (процесс <paramref name="exceptPid"/> не считается).
        /// </summary>
        public static int OthersAlive(string processName, int exceptPid)
        {
            return OthersAlive(processName, exceptPid, Installer.CurrentSessionId);
        }

        /// <summary>Тот же подсчёт, но сессия — параметр: тесты проходят ту же ветку
        /// независимо от сессии, в которой запущены.</summary>
        internal static int OthersAlive(string processName, int exceptPid, int sessionId)
        {
            try {
                Process[] revitProcs = Process.GetProcessesByName(processName);
                try {
                    return revitProcs.Count(p => {
                        try {
                            // HasExited or the session check can throw on processes of other
                            // users; those are counted as alive so the update errs toward waiting.
                            return p.Id != exceptPid && !p.HasExited && Installer.InSession(p, sessionId);
                        } catch {
                            return true; // состояние не прочесть — считаем живым
                        }
                    });
                } finally {
                    foreach (Process proc in revitProcs) {
                        proc.Dispose();
                    }
                }
            } catch {
                // If the process list itself cannot be read, no other Revit is reported and the
                // update goes ahead.
                return 0;
            }
        }

        /// <summary>
        /// Дождаться закрытия Revit'а и сказать, чем закончилось ожидание. Процесс
        /// <paramref name="pid"/> при подсчёте других открытых Revit'ов не учитывается.
        /// </summary>
        /// <returns><see cref="RevitExitOutcome.OtherRevitOpen"/>, если открыт другой Revit</returns>
        public static RevitExitOutcome Await(int pid, string processName, TimeSpan timeout, DateTime signaledAt)
        {
            // Other Revits are counted only after the target has exited, so a timeout is reported
            // before OtherRevitOpen.
            if (!WaitForExit(pid, timeout, signaledAt)) {
                return RevitExitOutcome.TimedOut;
            }
            return OthersAlive(processName, pid) > 0
                ? RevitExitOutcome.OtherRevitOpen
                : RevitExitOutcome.Proceed;
        }

        /// <summary>
        /// Выполнить <paramref name="action"/> под именованным мьютексом, ожидая его не дольше
        /// <paramref name="wait"/>. Возврат <c>false</c> = мьютекс не получен и
        /// <paramref name="action"/> не запускался.
        /// </summary>
        public static bool RunExclusive(string mutexName, TimeSpan wait, Action action)
        {
            using (Mutex mx = new Mutex(false, mutexName)) {
                bool owned;
                try {
                    // A false result means the wait ran out while another holder kept the mutex.
                    owned = mx.WaitOne(wait);
                } catch (AbandonedMutexException) {
                    // The mutex is owned here, but anything it guards may have been left half-done
                    // by the holder that died.
                    owned = true; // предыдущий владелец завершился без Release — мьютекс наш
                }
                if (!owned) {
                    return false;
                }
                try {
                    action();
                } finally {
                    try {
                        // ReleaseMutex must run on the thread that acquired it; errors are
                        // swallowed so they cannot hide an exception from action.
                        mx.ReleaseMutex();
                    } catch {
                    }
                }
                return true;
            }
        }
    }
}
