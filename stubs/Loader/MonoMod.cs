// Stand-in for MonoMod's runtime detours, a small working replacement: a Hook makes later calls of its
// method run the hook with an orig delegate that runs the original. Only the stand-in's own hookable
// methods (CharacterMaster.TryReviveOnBodyDeath) ask for their chain, so only they honour it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MonoMod.RuntimeDetour {
  public class Hook {
    static readonly List<Hook> active = new List<Hook>();
    readonly MethodBase from;
    readonly MethodInfo to;

    public Hook(MethodBase from, MethodInfo to) {
      this.from = from;
      this.to = to;
      active.Add(this);
    }

    // The original wrapped in every hook on it, the newest outermost.
    internal static Func<T1, T2, TResult> Chain<T1, T2, TResult>(MethodBase from, Func<T1, T2, TResult> orig) {
      foreach (Hook hook in active.Where(h => h.from == from).ToArray()) {
        Func<T1, T2, TResult> inner = orig;
        orig = (a, b) => (TResult)hook.to.Invoke(null, new object[] { inner, a, b });
      }
      return orig;
    }
  }
}
