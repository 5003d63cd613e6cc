/*
 * Wraps callbacks from loaded mods so that an exception is caught, attributed and logged instead
 * of propagating. Run, Get and Self catch failures and pass them to Fault, which counts them on
 * the owning Mod or on Core.SelfFaults. Fault also throttles repeated log lines with a
 * process-wide table keyed by owner, context, exception type and message. Hook keeps a list of
 * delegates, each tagged with its owning mod through OwnerOf, raises them through Run and tracks
 * consecutive failures per handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;

namespace VelvoTo.Internal
{
    /// <summary>Runs mod callbacks so that a failure is logged and counted against
    /// the mod that caused it instead of taking down the caller.  Hook switches a
    /// handler off after MaxFaults failures in a row.</summary>
    internal static class Guard
    {
        /// <summary>
        /// The number of consecutive failures after which Hook disables a handler; any success
        /// resets the count.
        /// </summary>
        internal const int MaxFaults = 25;
        /// <summary>
        /// Counts are never cleared here, so each distinct error is logged in full only once per
        /// process.
        /// </summary>
        static readonly Dictionary<string, int> Seen = new();

        /// <returns>false if the action threw (the failure is already logged).</returns>
        public static bool Run(Mod? owner, string what, Action a)
        {
            // A null action counts as success, so an absent callback registers no fault.
            if (a == null) return true;
            try { a(); return true; }
            catch (Exception ex) { Fault(owner, what, ex); return false; }
        }

        public static T? Get<T>(Mod? owner, string what, Func<T> f, T? fallback = default)
        {
            // Get returns the fallback both for a null function and when the function throws, so
            // callers cannot tell the two apart from the result.
            if (f == null) return fallback;
            try { return f(); }
            catch (Exception ex) { Fault(owner, what, ex); return fallback; }
        }

        public static void Self(string what, Action a)
        {
            // Self attributes any failure to VelvoTo itself, counts it in Core.SelfFaults and
            // never sends it to Report.
            try { a(); }
            catch (Exception ex) { Fault(null, what, ex); }
        }

        public static void Fault(Mod? owner, string what, Exception ex)
        {
            // Reflection calls wrap the real exception, so the inner one is used for both the key
            // and the message.
            if (ex is TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
            string who = owner?.Name ?? "VelvoTo";
            if (owner != null) owner.Faults++; else Core.SelfFaults++;

            string key = who + "|" + what + "|" + ex.GetType().Name + "|" + ex.Message;
            Seen.TryGetValue(key, out int n);
            Seen[key] = ++n;
            // Counted occurrences log the first time in full with its first useful frame, then
            // again as a short reminder at the 10th, 100th, 1000th, 2000th and every further
            // thousandth.
            if (n == 1)
            {
                string? frame = FirstFrame(ex);
                Core.Log?.Warning($"[{who}] {what} failed: {ex.GetType().Name}: {ex.Message}{(frame != null ? " (at " + frame + ")" : "")}");
                // Only mod failures go to Report. VelvoTo's own are only logged.
                if (owner != null) Report.Problem($"{who}: {what}: {ex.Message}");
            }
            else if (n == 10 || n == 100 || n % 1000 == 0)
                // A repeating failure is reported again, rarely, so it is not forgotten.
                Core.Log?.Warning($"[{who}] {what} has failed {n} times (same error as before).");
        }

        static string? FirstFrame(Exception ex)
        {
            try
            {
                var st = ex.StackTrace;
                if (string.IsNullOrEmpty(st)) return null;
                foreach (var line in st.Split('\n'))
                {
                    var t = line.Trim();
                    // Guard's own frames and runtime frames are skipped so the line points at the
                    // failing code, and the leading "at " is cut off.
                    if (t.StartsWith("at ") && !t.Contains("VelvoTo.Internal.Guard") && !t.Contains("System.Runtime"))
                        return t.Substring(3).Trim();
                }
            }
            catch { }
            return null;
        }

        public static Mod? OwnerOf(Delegate? d)
        {
            try
            {
                var asm = d?.Method?.DeclaringType?.Assembly;
                // The owner is found by the assembly that declares the delegate's method. Any
                // failure yields null, which Fault treats as VelvoTo.
                return asm == null ? null : Registry.ByAssembly(asm);
            }
            catch { return null; }
        }
    }

    /// <summary>A hook list that survives bad handlers and attributes them.</summary>
    internal sealed class Hook
    {
        /// <summary>
        /// Faults counts consecutive failures, and Off, once set, is never cleared by this class.
        /// </summary>
        sealed class Entry { public Delegate D = null!; public Mod? Owner; public int Faults; public bool Off; }
        readonly string _name;
        readonly List<Entry> _list = new();
        public Hook(string name) { _name = name; }
        public int Count => _list.Count;

        public void Add(Delegate? d)
        {
            if (d == null) return;
            // A delegate equal to one already listed is ignored, so adding it twice still raises
            // it once.
            foreach (var e in _list) if (Equals(e.D, d)) return;
            _list.Add(new Entry { D = d, Owner = Guard.OwnerOf(d) });
        }
        public void Remove(Delegate? d)
        {
            // The loop walks backward so removals do not shift entries still to be checked, and
            // every equal entry is removed.
            for (int i = _list.Count - 1; i >= 0; i--) if (Equals(_list[i].D, d)) _list.RemoveAt(i);
        }

        public void Raise(Action<Delegate> call)
        {
            if (_list.Count == 0) return;
            // Iterating a snapshot lets handlers add or remove hooks while being raised without
            // disturbing this loop. Their changes apply from the next Raise.
            var copy = _list.ToArray();
            foreach (var e in copy)
            {
                if (e.Off) continue;
                if (Guard.Run(e.Owner, _name, () => call(e.D))) e.Faults = 0;
                else if (++e.Faults >= Guard.MaxFaults)
                {
                    e.Off = true;
                    // The name falls back to the delegate's assembly name when no registered mod
                    // owns it.
                    string who = e.Owner?.Name ?? e.D.Method?.DeclaringType?.Assembly?.GetName().Name ?? "a mod";
                    Core.Log?.Warning($"[{who}] its {_name} handler failed {Guard.MaxFaults} times in a row and has been switched off until the game restarts.");
                    Report.Problem($"{who}: {_name} handler switched off after {Guard.MaxFaults} failures");
                }
            }
        }
        public void Raise() => Raise(d => ((Action)d)());
        /// <summary>
        /// A handler whose type does not match the cast throws inside Guard.Run and is counted as a
        /// fault like any other.
        /// </summary>
        public void Raise<T>(T arg) => Raise(d => ((Action<T>)d)(arg));
    }
}
