/*
 * Shows a wait cursor over a whole window and later restores the earlier cursors. SetWaitCursor
 * walks the window's top level and all of its visual descendants. For each input element it
 * records whether a cursor was set locally and what the current value was, then sets a wait
 * cursor. Disposing the returned object puts back the recorded local values and clears the rest,
 * so callers wrap long work in a using block. Elements added after the call are neither changed
 * nor restored.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace lable_redo_v4.Views
{
    public static class CursorHelper
    {
        public static IDisposable SetWaitCursor(Window window)
        {
            // Falls back to the window itself when GetTopLevel returns null.
            TopLevel topLevel = TopLevel.GetTopLevel(window) ?? window;
            List<CursorEntry> entries = new();

            foreach (InputElement element in GetInputElements(topLevel))
            {
                // IsSet tells a locally set cursor apart from one that comes from a style or
                // inheritance. Without this, restoring would pin the inherited cursor as a local
                // value.
                bool hadLocalValue = element.IsSet(InputElement.CursorProperty);
                Cursor? cursor = element.GetValue(InputElement.CursorProperty);
                entries.Add(new CursorEntry(element, hadLocalValue, cursor));
                element.SetValue(InputElement.CursorProperty, new Cursor(StandardCursorType.Wait));
            }

            return new DisposableCursor(entries);
        }

        private static IEnumerable<InputElement> GetInputElements(TopLevel topLevel)
        {
            // The root is yielded on its own first because GetVisualDescendants does not include
            // it.
            if (topLevel is InputElement ie)
            {
                yield return ie;
            }
            
            foreach (Visual visual in topLevel.GetVisualDescendants())
            {
                if (visual is InputElement inputElement)
                    yield return inputElement;
            }
        }
        
        private readonly struct CursorEntry
        {
            public readonly InputElement Element;
            public readonly bool HadLocalValue;
            public readonly Cursor? Cursor;

            public CursorEntry(InputElement element, bool hadLocalValue, Cursor? cursor)
            {
                Element = element;
                HadLocalValue = hadLocalValue;
                Cursor = cursor;
            }
        }

        private sealed class DisposableCursor : IDisposable
        {
            private readonly List<CursorEntry> _entries;

            public DisposableCursor(List<CursorEntry> entries)
            {
                _entries = entries;
            }

            /// <summary>
            /// Restores the entries in the order they were recorded. A cursor that was local gets
            /// its old value back, and any other cursor is cleared so that styles and inheritance
            /// apply again.
            /// </summary>
            public void Dispose()
            {
                foreach (CursorEntry entry in _entries)
                {
                    if (entry.HadLocalValue)
                    {
                        entry.Element.SetValue(InputElement.CursorProperty, entry.Cursor);
                    }
                    else
                    {
                        entry.Element.ClearValue(InputElement.CursorProperty);
                    }
                }
            }
        }
    }
}
