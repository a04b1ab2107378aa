/*
 * Stores short values per member in a static, process-wide dictionary and copies them into named
 * controls of WPF windows. Push merges new values and then raises a private event. Attach
 * subscribes a window to that event, refreshes it once straight away, and unsubscribes when the
 * window closes. Refresh looks up each combo key's stored value and sets the named ComboBox,
 * RadioButton or ToggleButton on the window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QUANOVIO.Shared
{
    public static class ModelingColorSync
    {
        /// <summary>
        /// Entries are merged and never removed, so a window attached later still gets earlier
        /// pushes.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, short>> _state =
            new Dictionary<string, Dictionary<string, short>>();

        private static event Action<string> PushChanged;

        public static void Push(string member, Dictionary<string, short> colors)
        {
            if (string.IsNullOrEmpty(member) || colors == null) return;
            if (!_state.TryGetValue(member, out var d)) _state[member] = d = new Dictionary<string, short>();
            foreach (var kv in colors)
            {
                // Negative values are skipped so they cannot overwrite a stored value. The one
                // exception is the key returned by boD(). For example, pushing {"a": -1} leaves
                // d["a"] unchanged.
                if (kv.Value >= 0 || kv.Key == global::Resources.Strings.boD())
                    d[kv.Key] = kv.Value;
            }
            try { PushChanged?.Invoke(member); } catch { }
        }

        public static void Attach(Window w, string member, Dictionary<string, string> combos)
        {
            if (w == null || combos == null) return;
            Action<string> h = m => { if (m == member) Refresh(w, member, combos); };
            PushChanged += h;
            // Removing the handler on close stops refreshes of a closed window and drops the
            // static event's reference to it.
            w.Closed += (s, e) => PushChanged -= h;
            Refresh(w, member, combos);
        }

        private static void Refresh(Window w, string member, Dictionary<string, string> combos)
        {
            if (!_state.TryGetValue(member, out var d)) return;
            try
            {
                // Invoke runs the updates synchronously on the window's UI thread, so Push may be
                // called from another thread.
                w.Dispatcher.Invoke(() =>
                {
                    foreach (var kv in combos)
                    {
                        if (!d.TryGetValue(kv.Key, out var val)) continue;
                        var ctrl = w.FindName(kv.Value);
                        if (ctrl is ComboBox cb)
                        {
                            try { cb.SelectedValue = val; } catch { }
                        }
                        else if (ctrl is RadioButton rb)
                        {
                            // Only a positive value checks the button; zero or a negative value
                            // leaves it as it is.
                            if (val > 0) rb.IsChecked = true;
                        }
                        else if (ctrl is ToggleButton tb)
                        {
                            tb.IsChecked = val > 0;
                        }
                    }
                });
            }
            catch { }
        }
    }
}
