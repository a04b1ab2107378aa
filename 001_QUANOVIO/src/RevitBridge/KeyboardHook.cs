/*
 * Turns keystrokes on Revit's UI thread into catalog commands. Install hooks message retrieval on
 * the calling thread, and HookCallback passes each removed WM_KEYDOWN or WM_SYSKEYDOWN to
 * ProcessKeyDown. ProcessKeyDown matches Ctrl or Alt chords at once and builds multi-key sequences
 * from unmodified keys, holding back keys that may still start a longer shortcut. A matched key is
 * nulled out of its message and its command is queued on the dispatcher, where RunCommand looks it
 * up in CommandCatalog. Held keys go back into the message stream when a sequence fails, and
 * pass-through tracking leaves alone the application's own sequences that belong to disabled
 * profile entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QUANOVIO.Favorites;

namespace RevitBridge
{
    // Keyboard shortcuts of commands: a thread message hook watches WM_KEYDOWN and runs the matching command
    internal static class KeyboardHook
    {
        /// <summary>
        /// Set before the hook is attempted, so a failed SetWindowsHookEx is not retried by later
        /// Install calls.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Dispatcher of the thread that called Install. Commands are queued on it so they run
        /// after the hook callback has returned.
        /// </summary>
        private static Dispatcher dispatcher;

        // Tick of the last unmodified key of the typed sequence
        private static int lastKeyTick;
        /// <summary>
        /// Milliseconds allowed between keys of one sequence, and between pass-through keys,
        /// measured with Environment.TickCount.
        /// </summary>
        private const int ChordTimeoutMs = 1200;
        /// <summary>
        /// Tick of the last key that was passed through to the application and recorded in
        /// passThroughSequence.
        /// </summary>
        private static int passThroughTick;
        /// <summary>
        /// WH_GETMESSAGE: the hook sees messages as the thread's message loop retrieves them, and
        /// it may rewrite them in place.
        /// </summary>
        private const int WhGetMessage = 3;
        private const int HcAction = 0;
        /// <summary>
        /// PM_REMOVE in the hook's wParam. Only messages actually being removed from the queue are
        /// handled, so a peek at the same message does not run a command twice.
        /// </summary>
        private const int PmRemove = 1;
        private const int WmKeyDown = 256;
        private const int WmSysKeyDown = 260;
        private const int PmNoRemove = 0;
        private const int VkShift = 16;
        private const int VkControl = 17;
        private const int VkMenu = 18;

        // Keeps the hook delegate alive
        private static KeyboardHook.HookProc hookProc;

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, KeyboardHook.HookProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Maps a normalized shortcut to a command key and is replaced wholesale by
        /// RefreshShortcutMap. An empty map turns key handling off entirely.
        /// </summary>
        private static Dictionary<string, string> shortcutMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Unmodified keys typed so far
        private static string typedSequence = Resources.Strings.p();

        // Keys passed through to the application that may form a profile shortcut
        private static string passThroughSequence = Resources.Strings.p();

        // Unmodified shortcuts that belong to disabled profile entries
        private static HashSet<string> excludedPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Key messages held back while waiting for the next key of a chord
        private static readonly List<NativeMessage> heldKeys = new List<NativeMessage>();

        // Keys posted back to the application, skipped once by the hook
        private static readonly Queue<int> resentKeys = new Queue<int>();

        /// <summary>
        /// Handle returned by SetWindowsHookEx, passed on in every CallNextHookEx call.
        /// </summary>
        private static IntPtr hookHandle = IntPtr.Zero;

        /// <summary>
        /// Acts once per process and must be called on the UI thread whose keys should be watched,
        /// because both the dispatcher and the hook's thread id come from the caller. Migration
        /// runs before the map is built, so migrated shortcuts are already included.
        /// </summary>
        public static void Install()
        {
            if (!KeyboardHook.installed)
            {
                KeyboardHook.installed = true;
                KeyboardHook.dispatcher = Dispatcher.CurrentDispatcher;
                ShortcutRegistry.MigrateShortcuts();
                KeyboardHook.RefreshShortcutMap();
                KeyboardHook.RegisterFocusHandlers();
                try
                {
                    KeyboardHook.hookProc = KeyboardHook.HookProcCache.Callback ?? (KeyboardHook.HookProcCache.Callback = new KeyboardHook.HookProc(KeyboardHook.HookCallback));
                    // A null module handle together with the current thread id installs a
                    // thread-local hook, so only this thread's message loop is watched.
                    KeyboardHook.hookHandle = KeyboardHook.SetWindowsHookEx(WhGetMessage, KeyboardHook.hookProc, IntPtr.Zero, KeyboardHook.GetCurrentThreadId());
                }
                catch
                {
                }
            }
        }

        // Reloads the shortcut map and the unmodified shortcuts of disabled profile entries
        public static void RefreshShortcutMap()
        {
            try
            {
                // If building fails, the map becomes empty, which makes ProcessKeyDown ignore
                // every key until the next refresh.
                KeyboardHook.shortcutMap = ShortcutRegistry.BuildKeyIndex();
            }
            catch
            {
                KeyboardHook.shortcutMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            // A partly typed sequence is dropped because it may no longer lead to any shortcut in
            // the new map.
            KeyboardHook.typedSequence = Resources.Strings.p();
            try
            {
                HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, List<ProfileStore.ProfileEntry>> keyValuePair in ProfileStore.GroupByTag(ProfileStore.LoadEntries()))
                {
                    // Only tags without '+' count, because ProcessKeyDown consults the exclusions
                    // only for unmodified key sequences. A tag is excluded when any entry sharing
                    // it is disabled.
                    if (keyValuePair.Key.IndexOf('+') < 0)
                    {
                        if (keyValuePair.Value.Exists(KeyboardHook.FocusHandlers.ExistsPredicate ?? (KeyboardHook.FocusHandlers.ExistsPredicate = new Predicate<ProfileStore.ProfileEntry>(KeyboardHook.FocusHandlers.Instance.IsDisabled))))
                        {
                            excluded.Add(keyValuePair.Key);
                        }
                    }
                }
                // Assigned only after the whole set is built. If loading the profile throws, the
                // previous exclusions stay in force.
                KeyboardHook.excludedPrefixes = excluded;
            }
            catch
            {
            }
        }

        // Removes the focus rectangles of this assembly's windows when they load and when focus moves
        private static void RegisterFocusHandlers()
        {
            try
            {
                // Class handlers fire for every Window in the process, so the handlers themselves
                // filter down to this assembly's windows.
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, KeyboardHook.FocusHandlers.LoadedHandler ?? (KeyboardHook.FocusHandlers.LoadedHandler = new RoutedEventHandler(KeyboardHook.FocusHandlers.Instance.OnWindowLoaded)));
                EventManager.RegisterClassHandler(typeof(Window), UIElement.GotKeyboardFocusEvent, KeyboardHook.FocusHandlers.GotFocusHandler ?? (KeyboardHook.FocusHandlers.GotFocusHandler = new KeyboardFocusChangedEventHandler(KeyboardHook.FocusHandlers.Instance.OnWindowGotKeyboardFocus)));
            }
            catch
            {
            }
        }
        private static void ClearFocusVisuals(DependencyObject parent, int depth)
        {
            // Recursion stops on null and once depth exceeds 12, bounding the walk on deep visual
            // trees. Every child is visited, but only tab controls, tab items, scroll viewers and
            // items presenters lose their focus visual.
            if (!(parent == null || depth > 12))
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childrenCount; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    if (child is TabControl || child is TabItem || child is ScrollViewer || child is ItemsPresenter)
                    {
                        FrameworkElement frameworkElement = child as FrameworkElement;
                        if (frameworkElement != null)
                        {
                            try
                            {
                                frameworkElement.FocusVisualStyle = null;
                            }
                            catch
                            {
                            }
                        }
                    }
                    KeyboardHook.ClearFocusVisuals(child, depth + 1);
                }
            }
        }

        // True if the sequence can still lead to an excluded shortcut (or there are none)
        private static bool MatchesExcludedPrefix(string sequence)
        {
            bool result;
            if (KeyboardHook.excludedPrefixes.Count == 0)
            {
                result = true;
            }
            else
            {
                foreach (string prefix in KeyboardHook.excludedPrefixes)
                {
                    // Case-insensitive prefix test against each excluded tag, so a sequence equal
                    // to an excluded tag also matches.
                    if (prefix.StartsWith(sequence, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                result = false;
            }
            return result;
        }

        // Puts the first held key in place of the current message and posts the other held keys back
        private static void ReleaseHeldKeys(IntPtr msgPtr, bool repostCurrentKey)
        {
            // With nothing held, the current message is left untouched.
            if (KeyboardHook.heldKeys.Count != 0)
            {
                // Releasing held keys also ends any pass-through tracking.
                KeyboardHook.passThroughSequence = Resources.Strings.p();
                NativeMessage message = (NativeMessage)Marshal.PtrToStructure(msgPtr, typeof(NativeMessage));
                NativeMessage first = KeyboardHook.heldKeys[0];
                List<NativeMessage> toRepost = new List<NativeMessage>();
                for (int i = 1; i < KeyboardHook.heldKeys.Count; i++)
                {
                    toRepost.Add(KeyboardHook.heldKeys[i]);
                }
                if (repostCurrentKey)
                {
                    // With repostCurrentKey set, the current key is not lost. It is reposted after the
                    // held ones.
                    toRepost.Add(message);
                }
                KeyboardHook.heldKeys.Clear();
                // The current message is overwritten with the first held key, so the application
                // processes the keys in the order they were typed.
                message.Hwnd = first.Hwnd;
                message.Message = first.Message;
                message.WParam = first.WParam;
                message.LParam = first.LParam;
                Marshal.StructureToPtr<NativeMessage>(message, msgPtr, false);
                foreach (NativeMessage held in toRepost)
                {
                    // Each reposted key's virtual-key code is queued so that HookCallback skips it
                    // once when it arrives again, instead of feeding it back into ProcessKeyDown.
                    // Only the head of the queue is compared.
                    KeyboardHook.resentKeys.Enqueue(held.WParam.ToInt32());
                    KeyboardHook.PostMessage(held.Hwnd, (int)held.Message, held.WParam, held.LParam);
                }
            }
        }

        // Holds the key back and turns the message into a no-op
        private static void HoldKey(IntPtr msgPtr)
        {
            // The copy is taken before the message is nulled. Writing 0 at offset IntPtr.Size sets
            // the MSG message field to WM_NULL, so the application ignores the key for now.
            KeyboardHook.heldKeys.Add((NativeMessage)Marshal.PtrToStructure(msgPtr, typeof(NativeMessage)));
            Marshal.WriteInt32(msgPtr, IntPtr.Size, 0);
        }
        private static void ProcessKeyDown(int vk, IntPtr hwnd, IntPtr msgPtr)
        {
            // Carries the matched command key into the dispatcher call made at the end.
            KeyboardHook.PendingCommand pending = new KeyboardHook.PendingCommand();
            if (KeyboardHook.shortcutMap.Count != 0)
            {
                // Keys typed into text fields are never treated as shortcuts. Held keys are
                // discarded here rather than released.
                if (KeyboardHook.IsTextInputFocused(hwnd))
                {
                    KeyboardHook.typedSequence = Resources.Strings.p();
                    KeyboardHook.heldKeys.Clear();
                }
                else
                {
                    string label = KeyboardHook.KeyLabel(vk);
                    if (label == null)
                    {
                        // A key with no label, such as an arrow key or Escape, breaks any
                        // sequence. Held keys are released, with this key reposted after them.
                        KeyboardHook.typedSequence = Resources.Strings.p();
                        KeyboardHook.ReleaseHeldKeys(msgPtr, true);
                    }
                    else
                    {
                        bool ctrl = KeyboardHook.IsKeyDown(VkControl);
                        bool shift = KeyboardHook.IsKeyDown(VkShift);
                        bool alt = KeyboardHook.IsKeyDown(VkMenu);
                        string commandKey = null;
                        // Ctrl or Alt makes this a one-key chord. Shift alone does not, so Shift
                        // plus a letter takes the unmodified path below.
                        if (ctrl | alt)
                        {
                            StringBuilder stringBuilder = new StringBuilder();
                            if (ctrl)
                            {
                                // Modifiers are appended in the fixed order Ctrl, Shift, Alt,
                                // using the same prefixes as ShortcutRegistry.NormalizeKey, so
                                // chords typed here match the stored keys.
                                stringBuilder.Append(Resources.Strings.rz());
                            }
                            if (shift)
                            {
                                stringBuilder.Append(Resources.Strings.SA());
                            }
                            if (alt)
                            {
                                stringBuilder.Append(Resources.Strings.Sa());
                            }
                            stringBuilder.Append(label);
                            KeyboardHook.typedSequence = Resources.Strings.p();
                            // A chord ends any sequence in progress, and held keys are discarded.
                            KeyboardHook.heldKeys.Clear();
                            if (KeyboardHook.shortcutMap.TryGetValue(stringBuilder.ToString(), out commandKey))
                            {
                                // Only a matched chord is swallowed. Other chords reach the
                                // application unchanged.
                                Marshal.WriteInt32(msgPtr, IntPtr.Size, 0);
                            }
                        }
                        else
                        {
                            int tickCount = Environment.TickCount;
                            // Example with ChordTimeoutMs at 1200: a key pressed 1500 ms after the
                            // previous one finds the old sequence expired, while one pressed at
                            // 900 ms continues it.
                            bool sequenceExpired = KeyboardHook.typedSequence.Length > 0 && tickCount - KeyboardHook.lastKeyTick > ChordTimeoutMs;
                            KeyboardHook.lastKeyTick = tickCount;
                            if (sequenceExpired)
                            {
                                KeyboardHook.typedSequence = Resources.Strings.p();
                                if (KeyboardHook.heldKeys.Count > 0)
                                {
                                    // The expired held keys are replayed, and the current key is
                                    // reposted after them, where the hook skips it like the other
                                    // reposted keys.
                                    KeyboardHook.ReleaseHeldKeys(msgPtr, true);
                                    return;
                                }
                            }
                            // This applies when no sequence is in progress and the last
                            // passed-through key was under ChordTimeoutMs ago. A key that can
                            // still extend the pass-through keys toward an excluded shortcut is
                            // then left to the application untouched. That is always the case when
                            // nothing is excluded.
                            if (KeyboardHook.typedSequence.Length == 0 && KeyboardHook.passThroughSequence.Length > 0 && tickCount - KeyboardHook.passThroughTick <= ChordTimeoutMs && KeyboardHook.MatchesExcludedPrefix(KeyboardHook.passThroughSequence + label))
                            {
                                // The pass-through record resets when it completes an excluded tag
                                // or when there are no exclusions. Otherwise it keeps growing.
                                KeyboardHook.passThroughSequence = ((KeyboardHook.excludedPrefixes.Count == 0 || KeyboardHook.excludedPrefixes.Contains(KeyboardHook.passThroughSequence + label)) ? Resources.Strings.p() : (KeyboardHook.passThroughSequence + label));
                                KeyboardHook.passThroughTick = tickCount;
                                return;
                            }
                            KeyboardHook.typedSequence += label;
                            // Worked case for a stored sequence of A then B. After A the sequence
                            // is only a prefix, so A is held and nulled. B within the timeout
                            // completes it: the held A is dropped and B is nulled, so neither
                            // letter reaches the application. Had C followed instead, A would be
                            // released in place of C and C reposted.
                            if (KeyboardHook.shortcutMap.TryGetValue(KeyboardHook.typedSequence, out commandKey))
                            {
                                KeyboardHook.heldKeys.Clear();
                                Marshal.WriteInt32(msgPtr, IntPtr.Size, 0);
                            }
                            else
                            {
                                // A non-matching sequence that some longer shortcut starts with is
                                // kept open by holding this key.
                                if (KeyboardHook.HasLongerShortcut(KeyboardHook.typedSequence))
                                {
                                    KeyboardHook.HoldKey(msgPtr);
                                }
                                else
                                {
                                    // A dead end after held keys: they are replayed, with this key
                                    // reposted after them.
                                    if (KeyboardHook.heldKeys.Count > 0)
                                    {
                                        KeyboardHook.typedSequence = Resources.Strings.p();
                                        KeyboardHook.ReleaseHeldKeys(msgPtr, true);
                                        return;
                                    }
                                    KeyboardHook.typedSequence = Resources.Strings.p();
                                    // A single unmatched key goes to the application and is
                                    // recorded. The record restarts when it is older than
                                    // ChordTimeoutMs or when no exclusions exist, and it is reset
                                    // again when it completes an excluded tag.
                                    KeyboardHook.passThroughSequence = ((tickCount - KeyboardHook.passThroughTick > ChordTimeoutMs || KeyboardHook.excludedPrefixes.Count == 0) ? Resources.Strings.p() : KeyboardHook.passThroughSequence) + label;
                                    if (KeyboardHook.excludedPrefixes.Contains(KeyboardHook.passThroughSequence))
                                    {
                                        KeyboardHook.passThroughSequence = Resources.Strings.p();
                                    }
                                    KeyboardHook.passThroughTick = tickCount;
                                }
                            }
                        }
                        // Both sequences are reset so the next key starts afresh. The command runs
                        // later at Background priority, after the current message has been
                        // handled.
                        if (commandKey != null)
                        {
                            KeyboardHook.typedSequence = Resources.Strings.p();
                            KeyboardHook.passThroughSequence = Resources.Strings.p();
                            pending.CommandKey = commandKey;
                            try
                            {
                                if (KeyboardHook.dispatcher != null)
                                {
                                    KeyboardHook.dispatcher.BeginInvoke(new Action(pending.Execute), DispatcherPriority.Background);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        // Runs the command of the key unless it is a group or a locked paid command
        private static void RunCommand(string fKey)
        {
            try
            {
                CommandEntry commandEntry = CommandCatalog.Find(fKey);
                bool flag = commandEntry == null;
                if (!flag)
                {
                    bool isGroup = commandEntry.IsGroup;
                    if (!isGroup)
                    {
                        // A paid command is skipped only when App.Instance exists and reports
                        // PaidUnlocked as false. Without an App instance it runs.
                        bool flag2 = commandEntry.Paid && QUANOVIO.App.Instance != null && !QUANOVIO.App.Instance.PaidUnlocked;
                        if (!flag2)
                        {
                            // Run's result is ignored and any exception is swallowed, so a failed
                            // command produces no feedback here.
                            commandEntry.Run();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // True if some shortcut is longer than the sequence and starts with it
        private static bool HasLongerShortcut(string sequence)
        {
            // Scans all stored shortcuts on each unmatched key, with the same case-insensitive
            // comparison the map uses.
            foreach (string shortcut in KeyboardHook.shortcutMap.Keys)
            {
                if (shortcut.Length > sequence.Length)
                {
                    if (shortcut.StartsWith(sequence, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Label of a letter, digit, numpad digit or function key; null for other keys
        private static string KeyLabel(int vk)
        {
            string result;
            // Virtual-key codes 65..90 equal the ASCII codes of the letters, so 65 gives A.
            if (vk >= 65 && vk <= 90)
            {
                result = ((char)vk).ToString();
            }
            else
            {
                // Top-row digits 48..57 likewise map straight to the characters 0..9.
                if (vk >= 48 && vk <= 57)
                {
                    result = ((char)vk).ToString();
                }
                else
                {
                    if (vk >= 96 && vk <= 105)
                    {
                        // Numpad digits share labels with the top row: 99 gives character 48 + 3,
                        // which is 3.
                        result = ((char)(48 + (vk - 96))).ToString();
                    }
                    else
                    {
                        if (vk >= 112 && vk <= 123)
                        {
                            // Function keys 112..123 give the Sb() prefix plus 1..12. For example,
                            // 112 gives Sb() followed by 1, and 123 gives Sb() followed by 12.
                            result = Resources.Strings.Sb() + (vk - 112 + 1).ToString();
                        }
                        else
                        {
                            result = null;
                        }
                    }
                }
            }
            return result;
        }

        // True if a text input has focus, so keys must go to it
        private static bool IsTextInputFocused(IntPtr hwnd)
        {
            try
            {
                object focusedElement = Keyboard.FocusedElement;
                // A focused WPF text box, password box or combo box counts only when its window is
                // active, so a text box in an inactive window does not block shortcuts.
                if (focusedElement is System.Windows.Controls.Primitives.TextBoxBase || focusedElement is PasswordBox || focusedElement is ComboBox)
                {
                    Window window = Window.GetWindow(focusedElement as DependencyObject);
                    if (window != null && window.IsActive)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            try
            {
                StringBuilder stringBuilder = new StringBuilder(64);
                // Otherwise the Win32 class name of the window receiving the key is checked
                // against two resource strings, read into a buffer of 64 characters.
                int length = KeyboardHook.GetClassName(hwnd, stringBuilder, stringBuilder.Capacity);
                if (length > 0)
                {
                    string className = stringBuilder.ToString();
                    if (className.IndexOf(Resources.Strings.SC(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    if (className.IndexOf(Resources.Strings.Sc(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
        private static bool IsKeyDown(int vk)
        {
            // The high bit of GetKeyState is set while the key is down. The state is the one
            // recorded for this thread's current message.
            return (KeyboardHook.GetKeyState(vk) & 0x8000) != 0;
        }
        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr msgPtr)
        {
            try
            {
                // The message id sits right after the window handle in MSG, at offset IntPtr.Size.
                // It is read only for HC_ACTION, because other codes must not be processed.
                int msgId = nCode == HcAction ? Marshal.ReadInt32(msgPtr, IntPtr.Size) : 0;
                if (nCode == HcAction && wParam.ToInt32() == PmRemove && (msgId == WmKeyDown || msgId == WmSysKeyDown))
                {
                    KeyboardHook.NativeMessage message = (KeyboardHook.NativeMessage)Marshal.PtrToStructure(msgPtr, typeof(KeyboardHook.NativeMessage));
                    int vk = message.WParam.ToInt32();
                    // A key this class reposted is recognised by its virtual-key code at the head
                    // of resentKeys and is let through once without processing.
                    if (KeyboardHook.resentKeys.Count > 0 && KeyboardHook.resentKeys.Peek() == vk)
                    {
                        KeyboardHook.resentKeys.Dequeue();
                    }
                    else
                    {
                        KeyboardHook.ProcessKeyDown(vk, message.Hwnd, msgPtr);
                    }
                }
            }
            catch
            {
            }
            // The next hook is always called, including after a failure or a nulled message, so
            // the hook chain stays intact.
            return KeyboardHook.CallNextHookEx(KeyboardHook.hookHandle, nCode, wParam, msgPtr);
        }
        [Serializable]
        private sealed class FocusHandlers
        {
            /// <summary>
            /// Delegates created on first use and reused, so each handler and predicate is built
            /// only once.
            /// </summary>
            public static Predicate<ProfileStore.ProfileEntry> ExistsPredicate;
            public static RoutedEventHandler LoadedHandler;
            public static KeyboardFocusChangedEventHandler GotFocusHandler;
            public static readonly KeyboardHook.FocusHandlers Instance = new KeyboardHook.FocusHandlers();

            internal bool IsDisabled(ProfileStore.ProfileEntry entry)
            {
                return !ProfileStore.IsEnabled(entry);
            }

            // Only this assembly's windows: clears the focus rectangles of the window and its tab containers
            internal void OnWindowLoaded(object sender, RoutedEventArgs e)
            {
                Window window = sender as Window;
                if (window != null)
                {
                    if (window.GetType().Assembly == typeof(KeyboardHook).Assembly)
                    {
                        try
                        {
                            // The window, its content and the tab containers found below it all
                            // lose their focus visual.
                            window.FocusVisualStyle = null;
                            FrameworkElement frameworkElement = window.Content as FrameworkElement;
                            if (frameworkElement != null)
                            {
                                frameworkElement.FocusVisualStyle = null;
                            }
                            KeyboardHook.ClearFocusVisuals(window, 0);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Clears the focus rectangle of the newly focused tab container in this assembly's windows
            internal void OnWindowGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                Window window = sender as Window;
                if (!(window == null || window.GetType().Assembly != typeof(KeyboardHook).Assembly))
                {
                    FrameworkElement frameworkElement = e.NewFocus as FrameworkElement;
                    if (frameworkElement != null)
                    {
                        // Unlike ClearFocusVisuals, this also clears a Window that itself receives
                        // focus.
                        if (frameworkElement is System.Windows.Controls.TabControl || frameworkElement is TabItem || frameworkElement is ScrollViewer || frameworkElement is ItemsPresenter || frameworkElement is Window)
                        {
                            try
                            {
                                frameworkElement.FocusVisualStyle = null;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        // Command key to run on the UI thread
        private sealed class PendingCommand
        {
            /// <summary>
            /// Filled in ProcessKeyDown just before the dispatcher call.
            /// </summary>
            public string CommandKey;

            internal void Execute()
            {
                KeyboardHook.RunCommand(this.CommandKey);
            }
        }

        /// <summary>
        /// Signature of a Win32 hook procedure: hook code, wParam and a pointer to the MSG.
        /// </summary>
        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        private static class HookProcCache
        {
            /// <summary>
            /// Holds the single delegate instance, so Install reuses it rather than creating a new
            /// one.
            /// </summary>
            public static KeyboardHook.HookProc Callback;
        }

        // Layout of the Win32 MSG structure
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMessage
        {
            /// <summary>
            /// Hwnd comes first and Message sits at offset IntPtr.Size. HookCallback, HoldKey and
            /// ProcessKeyDown rely on this offset when reading or zeroing the message id.
            /// </summary>
            public IntPtr Hwnd;
            public uint Message;
            public IntPtr WParam;
            public IntPtr LParam;
            public uint Time;
            public int PointX;
            public int PointY;
        }
    }
}
