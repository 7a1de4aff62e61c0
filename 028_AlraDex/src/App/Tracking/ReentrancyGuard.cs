/*
 * Tracks nested Enter scopes and keeps the value given at the outermost Enter. Resolve returns
 * that value while any scope is open.
 */
using System;

namespace App.Tracking {
  public sealed class ReentrancyGuard<T0> {
    int _depth;
    T0 _shown;
    public bool Active { get { return _depth > 0; } }
    public IDisposable Enter(T0 aa) {
      if (_depth == 0) {
        _shown = aa;
      }
      _depth++;
      return new Scope(this);
    }
    /// <summary>
    /// Does not enter a scope: it returns true when idle; when busy, it overwrites the kept value
    /// with the given one and returns false.
    /// </summary>
    public bool TryEnter(T0 aa) {
      if (_depth == 0) {
        return true;
      }
      _shown = aa;
      return false;
    }
    public T0 Resolve(T0 aa) {
      return _depth > 0 ? _shown : aa;
    }
    void Leave() {
      if (_depth == 0) {
        return;
      }
      _depth--;
      if (_depth == 0) {
        _shown = default(T0);
      }
    }
    sealed class Scope : IDisposable {
      ReentrancyGuard<T0> _owner;
      public Scope(ReentrancyGuard<T0> aa) { _owner = aa; }
      /// <summary>
      /// Clearing the owner first makes a second Dispose a no-op, so depth drops only once per
      /// scope.
      /// </summary>
      public void Dispose() {
        ReentrancyGuard<T0> aa = _owner;
        _owner = null;
        if (aa == null) {
          return;
        }
        aa.Leave();
      }
    }
  }
}
