/*
 * Turns key presses made inside the embedded Chromium browser into WPF commands of the
 * application's main window. On each raw key-down, OnPreKeyEvent looks through the main window's
 * command bindings for a routed command whose key gesture matches the key and modifiers. It passes
 * the first match to the callback given at construction and marks the key as consumed. Keys with
 * no matching gesture are left to Chromium.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CefSharp;
using CefSharp.WinForms;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Magma.Playout.Controls.Navigation
{
    class ChromiumKeyboardHandler : IKeyboardHandler
    {
        /// <summary>
        /// Receives each matched command; when null, a matched key is still consumed but nothing
        /// runs.
        /// </summary>
        private Action<RoutedCommand> _handler;

        public Logger Log { get; private set; }

        public ChromiumKeyboardHandler(Logger logger, Action<RoutedCommand> handler)
        {
            Log = logger;
            _handler = handler;
        }

        /// <summary>
        /// Always returns false, so key events that get past the pre-key stage keep Chromium's
        /// default handling.
        /// </summary>
        public bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            return false;
        }

        public bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // Only raw key-down events reach the lookup, so the char and key-up events of the same
            // press are not matched a second time.
            if (type != KeyType.RawKeyDown)
            {
                return false;
            }

            try
            {
                // Control.Invoke runs the lookup synchronously on the thread that owns the
                // WinForms browser control; if the browser is not a ChromiumWebBrowser, result is
                // null and the key passes through.
                var result = (chromiumWebBrowser as ChromiumWebBrowser)?.Invoke(new Func<RoutedCommand>(() =>
                 {
                     foreach (var cb in Application.Current.MainWindow.CommandBindings)
                     {
                         if (cb != null && cb is CommandBinding)
                         {
                             var cbb = cb as CommandBinding;
                             if (cbb.Command != null && cbb.Command is RoutedCommand)
                             {
                                 var routedcommand = cbb.Command as RoutedCommand;
                                 foreach (var kgg in routedcommand.InputGestures)
                                 {
                                     if (kgg is KeyGesture)
                                     {
                                         var kg = kgg as KeyGesture;
                                         if (KeyEventMatchGesture(ref kg, modifiers, windowsKeyCode))
                                         {
                                             // The first binding in collection order with a
                                             // matching gesture wins, so later bindings with the
                                             // same gesture are never reached.
                                             return routedcommand;
                                         }
                                     }
                                 }
                             }
                         }
                     }
                     return null;
                 }));

                if (result != null)
                {
                    var command = (RoutedCommand)result;
                    if (command.Name != "BrowseBack") // this is reserved to chromium browser keymap
                    {
                        _handler?.Invoke(command);
                        isKeyboardShortcut = true;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure during the lookup is logged, and the key is then left to Chromium.
                Log?.WriteError("Excpetion caught while trying to redirect KeyGesture from chromium. {0}", e.ToString());
                return false;
            }

            return false;
        }

        private bool KeyEventMatchGesture(ref KeyGesture gesture, CefEventFlags modifiers, int windowsKeyCode)
        {
            // Both the virtual key code and the whole modifier set must be equal: a Ctrl+Shift+S
            // gesture does not fire on Ctrl+S.
            if (KeyInterop.VirtualKeyFromKey(gesture.Key) != windowsKeyCode)
            {
                return false;
            }

            if (gesture.Modifiers == ConvertModifier(modifiers))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only Alt, Control and Shift are mapped; other CEF flags are dropped, so a gesture that
        /// needs the Windows modifier can never match.
        /// </summary>
        private ModifierKeys ConvertModifier(CefEventFlags modifiers)
        {
            ModifierKeys mk = ModifierKeys.None;

            if ((modifiers & CefEventFlags.AltDown) != 0)
            {
                mk = mk | ModifierKeys.Alt;
            }

            if ((modifiers & CefEventFlags.ControlDown) != 0)
            {
                mk = mk | ModifierKeys.Control;
            }

            if ((modifiers & CefEventFlags.ShiftDown) != 0)
            {
                mk = mk | ModifierKeys.Shift;
            }

            return mk;
        }
    }
}
