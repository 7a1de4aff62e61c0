/*
 * Gates every model edit: it opens a Revit transaction or transaction group only after
 * CanEditModel allows it. When refused, Start and StartGroup return null, while Begin and
 * BeginGroup throw; the reason is kept per thread in Refusal. CanEditModel refuses while
 * DeliveryGuard is active or when RevitCallStack finds no Revit call on the stack, and writes each
 * distinct refusal to Diagnostics once. Each plain transaction gets a FailureCollector that
 * deletes warnings and keeps error texts, and Commit reads that collector back when the commit
 * does not end Committed. RolledBack then joins a caller prefix with that reason into the final
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using AlraDex.Core.Elements;
using AlraDex.Core.Queue;
using AlraDex.Core.Watch;

namespace AlraDex.Core
{
  public static class ApiContext
  {
    public const string LostMessage = "Revit не дал начать правку модели, модель не изменена. Повторите действие. Если отказ повторяется, закройте окно и запустите инструмент заново, набранные настройки сохранятся в пресете.";

    public const string OutsideMessage = "Правка модели не началась: инструмент обратился к Revit в неподходящий момент. Модель не изменена, Revit работает дальше. Это ошибка инструмента, сообщите о ней в поддержку.";

    /// <summary>
    /// Thread-static, so a thread reads only the reason from its own last Start or StartGroup call;
    /// both reset it to null first.
    /// </summary>
    [ThreadStatic]
    private static string _refusal;

    /// <summary>
    /// Keys of refusals already logged, so a repeated refusal is written only once; entries are
    /// only added, and every access locks the set itself.
    /// </summary>
    private static readonly HashSet<string> Logged = new HashSet<string>();

    /// <summary>
    /// Ties each transaction to its collector without keeping the transaction alive, so Commit can
    /// find the collector from the transaction alone.
    /// </summary>
    private static readonly ConditionalWeakTable<Transaction, FailureCollector> Watched = new ConditionalWeakTable<Transaction, FailureCollector>();

    /// <summary>
    /// Throwing form of Start: the message is the recorded refusal, or a generic text
    /// when the failure left none.
    /// </summary>
    public static Transaction Begin(Document aa, string ab)
    {
      Transaction ac = Start(aa, ab);
      if (ac == null)
      {
        throw new InvalidOperationException((Refusal ?? kz.TextResources.A()));
      }
      return ac;
    }

    public static Transaction Start(Document aa, string ab)
    {
      // Cleared first, so a reason left by an earlier call on this thread is not reported for this
      // one.
      _refusal = null;
      if (aa == null)
      {
        return null;
      }
      if (!CanEditModel(aa, ab))
      {
        return null;
      }
      // Only the work of a window can be that window's own edit.
      if (RevitQueue.WindowAtWork)
      {
        ModelWatch.Starting(ab);
      }
      Transaction ac;
      try
      {
        ac = new Transaction(aa, ab);
      }
      catch
      {
        return null;
      }
      // Attached before Start so the options are in place for the whole transaction; Watch
      // swallows its own errors, and a transaction may then run with no collector, which leaves
      // Commit with no collected reason.
      Watch(ac);
      try
      {
        // Past this point a failure leaves _refusal null, so Begin falls back to the generic
        // resource text.
        if (ac.Start() != TransactionStatus.Started)
        {
          ac.Dispose();
          return null;
        }
      }
      catch
      {
        try
        {
          ac.Dispose();
        }
        catch
        {
        }
        return null;
      }
      return ac;
    }

    public static TransactionGroup BeginGroup(Document aa, string ab)
    {
      TransactionGroup ac = StartGroup(aa, ab);
      if (ac == null)
      {
        throw new InvalidOperationException((Refusal ?? kz.TextResources.A()));
      }
      return ac;
    }

    /// <summary>
    /// Same steps as Start, except that no failure collector is attached to the
    /// group.
    /// </summary>
    public static TransactionGroup StartGroup(Document aa, string ab)
    {
      _refusal = null;
      if (aa == null)
      {
        return null;
      }
      if (!CanEditModel(aa, ab))
      {
        return null;
      }
      if (RevitQueue.WindowAtWork)
      {
        ModelWatch.Starting(ab);
      }
      TransactionGroup ac;
      try
      {
        ac = new TransactionGroup(aa, ab);
      }
      catch
      {
        return null;
      }
      try
      {
        if (ac.Start() != TransactionStatus.Started)
        {
          ac.Dispose();
          return null;
        }
      }
      catch
      {
        try
        {
          ac.Dispose();
        }
        catch
        {
        }
        return null;
      }
      return ac;
    }

    public static string Refusal => _refusal;

    /// <summary>
    /// Returns false and records a refusal while a delivery is active or when no Revit call is on
    /// the stack; any other case allows the edit.
    /// </summary>
    internal static bool CanEditModel(Document aa, string ab)
    {
      // The log key holds the transaction name and caller but not the window, so the same name
      // from the same caller is logged once even if the window differs.
      if (DeliveryGuard.Active)
      {
        _refusal = kz.TextResources.a();
        string ad = DeliveryGuard.Window;
        string ae = DescribeCaller();
        bool ag;
        lock (Logged)
        {
          ag = Logged.Add(kz.TextResources.B() + ab + kz.TextResources.b() + ae);
        }
        if (ag)
        {
          Diagnostics.Line(kz.TextResources.C() + ab + kz.TextResources.c() + ad + kz.TextResources.D() + (string.IsNullOrEmpty(ae) ? string.Empty : kz.TextResources.d() + ae + kz.TextResources.E()));
        }
        return false;
      }

      // Only this case allows the edit; everything below records a refusal.
      if (RevitCallStack.Inside())
      {
        return true;
      }
      _refusal = kz.TextResources.e();
      string ah = DescribeCaller();
      // A null name is keyed as empty, so all unnamed refusals from one caller share a single log
      // entry.
      string ai = (ab ?? string.Empty) + kz.TextResources.b() + ah;
      bool af;
      lock (Logged)
      {
        af = Logged.Add(ai);
      }
      if (af)
      {
        Diagnostics.Line(kz.TextResources.C() + ab + kz.TextResources.F() + (string.IsNullOrEmpty(ah) ? string.Empty : kz.TextResources.d() + ah + kz.TextResources.E()));
      }
      return false;
    }

    private static string DescribeCaller()
    {
      try
      {
        // Walks the stack without file info, skips ApiContext's own frames and types whose full
        // name lacks the resource prefix, and keeps the nearest three callers.
        StackFrame[] aa = new StackTrace(false).GetFrames();
        if (aa == null)
        {
          return string.Empty;
        }
        List<string> ab = new List<string>();
        foreach (StackFrame af in aa)
        {
          System.Reflection.MethodBase ag = af?.GetMethod();
          Type ah = ag == null ? null : ag.DeclaringType;
          if (ah == null || ah == typeof(ApiContext))
          {
            continue;
          }
          string ai = ah.FullName ?? string.Empty;
          if (!ai.StartsWith(kz.TextResources.f(), StringComparison.Ordinal))
          {
            continue;
          }
          ab.Add(ai + kz.TextResources.G() + ag.Name);
          if (ab.Count == 3)
          {
            break;
          }
        }
        return string.Join(kz.TextResources.g(), (IEnumerable<string>)ab);
      }
      catch
      {
        return string.Empty;
      }
    }

    private static void Watch(Transaction aa)
    {
      try
      {
        FailureCollector ab = new FailureCollector();
        FailureHandlingOptions ac = aa.GetFailureHandlingOptions();
        ac.SetFailuresPreprocessor(ab);
        // Asks Revit to clear the failures once the transaction rolls back.
        ac.SetClearAfterRollback(true);
        aa.SetFailureHandlingOptions(ac);
        // Remove comes first because ConditionalWeakTable.Add throws when the key is already
        // present.
        Watched.Remove(aa);
        Watched.Add(aa, ab);
      }
      catch
      {
      }
    }

    public static bool Commit(Transaction aa, out string ab)
    {
      ab = null;
      if (aa == null)
      {
        ab = kz.TextResources.A();
        return false;
      }
      TransactionStatus ac;
      FailureCollector ad;
      try
      {
        // A throwing commit is explained through RevitErrors, and the transaction is rolled back
        // if it is still open, so it is never left pending.
        ac = aa.Commit();
      }
      catch (Exception ae)
      {
        ab = RevitErrors.Explain(ae);
        try
        {
          if (aa.HasStarted() && !aa.HasEnded())
          {
            aa.RollBack();
          }
        }
        catch
        {
        }
        return false;
      }
      if (ac == TransactionStatus.Committed)
      {
        return true;
      }
      // The reason stays null when no collector was attached or the collector kept no errors.
      if (Watched.TryGetValue(aa, out ad))
      {
        ab = ad.Summarize();
      }
      return false;
    }

    public static string RolledBack(string aa, string ab)
    {
      // A null prefix falls back to a resource default, and a blank reason selects a different
      // resource ending.
      string ac = (aa ?? kz.TextResources.H()).Trim();
      if (string.IsNullOrWhiteSpace(ab))
      {
        return ac + kz.TextResources.h();
      }
      return ac + kz.TextResources.I() + ab.Trim();
    }

    /// <summary>
    /// One instance per transaction; it gathers error texts during commit so that Commit can
    /// summarize them afterwards.
    /// </summary>
    private class FailureCollector : IFailuresPreprocessor
    {
      private readonly List<string> _errors = new List<string>();

      public FailureProcessingResult PreprocessFailures(FailuresAccessor aa)
      {
        try
        {
          foreach (FailureMessageAccessor ac in aa.GetFailureMessages())
          {
            // Warnings are deleted, so only failures of higher severity reach Collect.
            if (ac.GetSeverity() == FailureSeverity.Warning)
            {
              aa.DeleteWarning(ac);
            }
            else
            {
              this.Collect(ac);
            }
          }
        }
        catch { }
        // Continue always, letting Revit decide the outcome while the messages are kept for
        // Commit.
        return FailureProcessingResult.Continue;
      }

      private void Collect(FailureMessageAccessor aa)
      {
        string ab = null;
        try
        {
          ab = aa.GetDescriptionText();
        }
        catch { }
        if (string.IsNullOrWhiteSpace(ab))
        {
          return;
        }
        ab = RevitErrors.Explain(ab.Trim());
        try
        {
          var ac = aa.GetFailingElementIds();
          if (ac != null && ac.Count > 0)
          {
            // Lists at most ten failing ids and then counts the rest: for fourteen ids, ten are
            // listed and the suffix adds 4.
            List<string> ad = ac.Take(10).Select<ElementId, string>(ElementIds.Text).ToList();
            ab = ab + kz.TextResources.KM() + string.Join(kz.TextResources.fl(), (IEnumerable<string>)ad) + (ac.Count > ad.Count ? kz.TextResources.fY() + (ac.Count - ad.Count).ToString() : kz.TextResources.CU()) + kz.TextResources.E();
          }
        }
        catch { }
        // Identical texts are kept once, so repeated failures do not fill up the summary.
        if (!_errors.Contains(ab))
        {
          _errors.Add(ab);
        }
      }

      public string Summarize()
      {
        if (_errors.Count == 0)
        {
          return null;
        }
        // Shows the first three errors and counts the rest: five errors give three joined texts
        // and then 2.
        List<string> aa = _errors.Take(3).ToList();
        string ab = string.Join(kz.TextResources.fy(), (IEnumerable<string>)aa);
        if (_errors.Count > aa.Count)
        {
          ab = ab + kz.TextResources.Km() + (_errors.Count - aa.Count).ToString();
        }
        return ab;
      }
    }
  }
}
