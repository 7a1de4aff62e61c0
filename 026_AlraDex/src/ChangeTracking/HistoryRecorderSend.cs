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
        /// <summary>Rows in one INSERT: eleven parameters a row stay far below the server's limit.</summary>
        private const int RowsPerInsert = 500;

        /// <summary>
        /// One pass of sending: the queue goes to the database in parts, each acknowledged once
        /// written. A failure puts the unwritten rest back in front of the queue and leaves the
        /// server alone for RetryEvery. After a pass that reached the database the daily purge is
        /// considered.
        /// </summary>
        private void SendBatches()
        {
            Models.HistorySettings settings = _settings;
            if (settings == null || !settings.Connection.IsFilled || DateTime.UtcNow < _connectionBadUntil) { return; }

            List<HistoryEntry> all = _outbox.BeginSend();
            int sent = 0, written = 0;
            try
            {
                if (!_schemaChecked)
                {
                    SchemaReport report = HistoryDatabase.EnsureSchema(settings.Connection);
                    if (!report.Ok) { throw new InvalidOperationException(report.Error); }
                    _schemaChecked = true;
                }
                while (sent < all.Count)
                {
                    List<HistoryEntry> part = all.GetRange(sent, Math.Min(RowsPerInsert, all.Count - sent));
                    List<HistoryEntry> kept = Enrich(settings, part);
                    HistoryDatabase.Write(settings.Connection, kept);
                    _outbox.Acknowledge(part);
                    sent += part.Count;
                    written += kept.Count;
                    WrittenThisSession += kept.Count;
                    Interlocked.Exchange(ref _lastWrittenTicks, DateTime.UtcNow.Ticks);
                }
                _outbox.RequeueInFlight(null);
                LastError = null;
            }
            catch (Exception ex)
            {
                _outbox.RequeueInFlight(all.GetRange(sent, all.Count - sent));
                LastError = ex.Message;
                _connectionBadUntil = DateTime.UtcNow + RetryEvery;
                return;
            }
            finally
            {
                if (written > 0) { try { Written?.Invoke(); } catch { } }
            }
            SchedulePurge(settings);
        }
    }
}
