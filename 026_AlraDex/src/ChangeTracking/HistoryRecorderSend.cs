using System;
using System.Collections.Generic;
using System.Threading;
using AlraDex.Core.Db;
using AlraDex.ModelHistory.Services;

namespace ChangeTracking
{
    using Models = AlraDex.ModelHistory.Models;

    public partial class HistoryRecorder
    {
        /// <summary>
        /// One pass of sending: with nothing queued the server is left alone; else the queue goes to
        /// the database in BatchHelper's parts, each acknowledged once written. A failure puts the
        /// unwritten rest back in front of the queue and leaves the server alone for RetryEvery.
        /// After a pass that reached the database the daily purge is considered.
        /// </summary>
        private void SendBatches()
        {
            Models.HistorySettings settings = _settings;
            if (settings == null || !settings.Connection.IsFilled || DateTime.UtcNow < _connectionBadUntil) { return; }

            List<HistoryEntry> all = _outbox.BeginSend();
            if (all.Count == 0) { return; }
            int written = 0;
            Exception failure;
            try
            {
                if (!_schemaChecked)
                {
                    SchemaReport report = HistoryDatabase.EnsureSchema(settings.Connection);
                    if (!report.Ok) { throw new InvalidOperationException(report.Error); }
                    _schemaChecked = true;
                }
                List<HistoryEntry> unsent = Helpers.BatchHelper.ProcessInBatches(all, Helpers.BatchHelper.Size, part =>
                {
                    List<HistoryEntry> kept = Enrich(settings, part);
                    HistoryDatabase.Write(settings.Connection, kept);
                    written += kept.Count;
                    WrittenThisSession += kept.Count;
                    Interlocked.Exchange(ref _lastWrittenTicks, DateTime.UtcNow.Ticks);
                }, _outbox.Acknowledge, out failure);
                _outbox.RequeueInFlight(unsent);
            }
            catch (Exception ex)
            {
                _outbox.RequeueInFlight(all);
                failure = ex;
            }
            finally
            {
                if (written > 0) { try { Written?.Invoke(); } catch { } }
            }
            if (failure != null)
            {
                LastError = failure.Message;
                _connectionBadUntil = DateTime.UtcNow + RetryEvery;
                return;
            }
            LastError = null;
            SchedulePurge(settings);
        }
    }
}
