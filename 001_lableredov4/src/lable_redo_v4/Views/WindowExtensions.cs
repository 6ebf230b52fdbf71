/*
 * Adds an extension that lets a window close on the Escape key, optionally after a yes/no
 * confirmation shown over the parent. After the window opens, it also tries to give the window
 * keyboard focus so the key press reaches it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Common;
using static lable_redo_v4.Views.K_MessageBox;

namespace lable_redo_v4.Views
{
    public static class WindowExtensions
    {
        public static void EnableEscapeClose(this Window window, MainWindow parent, bool withConfirmation = false)
        {
            if (window == null) return;
            // The window must be focusable to receive key events when no child control holds
            // focus.
            window.Focusable = true;
            // Tunnel routing runs this handler on the way down, before child controls see Escape.
            // With handledEventsToo false, key presses already marked handled are skipped.
            window.AddHandler(InputElement.KeyDownEvent, async (sender, e) =>
            {
                if (e.Key == Key.Escape && !e.Handled)
                {
                    if (withConfirmation)
                    {
                        var result = await Common.Common_Class.MessageBoxShowAsync(parent, "Закрыть окно?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxType.Question, true);
                        if (result == MessageBoxResult.Yes) window.Close();
                    }
                    else
                    {
                        window.Close();
                    }
                    e.Handled = true;
                }
            }, RoutingStrategies.Tunnel, handledEventsToo: false);

            // Дополнительный страховочный фокус после Opened
            window.Opened += (s, e) =>
            {
                // Posting at Background priority runs the focus call after the window's pending
                // opening work.
                Dispatcher.UIThread.Post(() =>
                {
                    window.Focus();
                    // Если Focus() не привёл к IsFocused — пытаемся сфокусировать Content
                    if (!window.IsFocused)
                    {
                        if (window.Content is IInputElement content)
                            content.Focus();
                    }
                }, DispatcherPriority.Background);
            };
        }
    }
}
