/*
 * Shows message-box windows from any thread, and adds small helpers for fonts, date strings,
 * embedded resources and a file picker. The shorter MessageBoxShow overloads feed into the
 * five-argument version; that version and the six-argument one first check whether they run on the
 * UI thread, and if not they pass the call to the dispatcher. Toast types (Success, WarningToast,
 * ErrorToast) open without blocking and report Ok at once. Other types open as dialogs over the
 * given MainWindow. The async variant can show the parent's overlay around the dialog and returns
 * the window's dataResult once it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using lable_redo_v4;
using lable_redo_v4.Views;
using static lable_redo_v4.Views.K_MessageBox;

namespace Common
{
    public class Common_Class
    {
        /// <summary>
        /// Uses an Ok button and the Error type, with the caller's caption.
        /// </summary>
        public static MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption)
        {
            return MessageBoxShow(_parent, msg, caption, MessageBoxButtons.Ok, MessageBoxType.Error);
        }
        /// <summary>
        /// Same as the overload above, but with a fixed caption string.
        /// </summary>
        public static MessageBoxResult MessageBoxShow(MainWindow _parent, string msg)
        {
            return MessageBoxShow(_parent, msg, "Ошибка", MessageBoxButtons.Ok, MessageBoxType.Error);
        }
        public static MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption, MessageBoxButtons btn, MessageBoxType er)
        {
            // Windows live on the UI thread: a call from another thread is posted there and
            // reports Ok without waiting.
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => MessageBoxShow(_parent, msg, caption, btn, er));
                return MessageBoxResult.Ok;
            }
            K_MessageBox window = new K_MessageBox(msg, caption, btn, er);

            // A hidden parent gets no window: the else branch writes a console line and returns
            // None.
            if (_parent.IsVisible)
            {
                if (er == MessageBoxType.Success
                    || er == MessageBoxType.WarningToast
                    || er == MessageBoxType.ErrorToast)
                {
                    window.Show(_parent);
                    return MessageBoxResult.Ok;
                }

                // The task from ShowDialog is not awaited, so Ok comes back before the user picks
                // a button.
                window.ShowDialog(_parent);
                return MessageBoxResult.Ok;
            }
            else
            {
                ConsoleOut.WriteLine("У вас окно невидимое!");
                return MessageBoxResult.None;
            }
        }

        /// <summary>
        /// Unlike the five-argument overload, this one returns the window's dataResult and does not
        /// check whether the parent is visible.
        /// </summary>
        public static MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption, MessageBoxButtons btn, MessageBoxType er, bool isWait)
        {
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                // With isWait, Invoke blocks the calling thread until the UI-thread call returns,
                // nested loop included, and passes back its result. Without isWait the call is
                // only posted and Ok is reported.
                if (isWait)
                    return Avalonia.Threading.Dispatcher.UIThread.Invoke(() => MessageBoxShow(_parent, msg, caption, btn, er, true));
                Avalonia.Threading.Dispatcher.UIThread.Post(() => MessageBoxShow(_parent, msg, caption, btn, er, false));
                return MessageBoxResult.Ok;
            }
            K_MessageBox window = new K_MessageBox(msg, caption, btn, er);

            if (er == MessageBoxType.Success
                || er == MessageBoxType.WarningToast
                || er == MessageBoxType.ErrorToast)
            {
                window.Show(_parent);
                return MessageBoxResult.Ok;
            }

            // Sleeping here would block the UI thread the dialog needs, so the wait runs a nested
            // dispatcher loop until the window closes.
            var closed = new System.Threading.CancellationTokenSource();
            // Cancelling this token when the window closes is what ends the MainLoop below.
            window.Closed += (_, _) => closed.Cancel();
            window.ShowDialog(_parent);
            if (isWait)
            {
                Avalonia.Threading.Dispatcher.UIThread.MainLoop(closed.Token);
            }

            // Without isWait, this reads dataResult while the dialog is still open.
            return window.dataResult;

        }

        /// <summary>
        /// Toasts still return Ok at once. For dialogs, the result is read only after the awaited
        /// ShowDialog completes.
        /// </summary>
        public static async Task<MessageBoxResult> MessageBoxShowAsync(MainWindow _parent, string msg, string caption, MessageBoxButtons btn, MessageBoxType er, bool isCloseOverlay = true)
        {
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, btn, er);

            if (er == MessageBoxType.Success
                || er == MessageBoxType.WarningToast
                || er == MessageBoxType.ErrorToast)
            {
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    mMessageBox.Show(_parent);
                }
                else
                {
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        mMessageBox.Show(_parent);
                    });
                }
                return MessageBoxResult.Ok;
            }

            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                // With isCloseOverlay, the parent's overlay is shown while the dialog is up and
                // hidden afterwards.
                if (isCloseOverlay)
                {
                    _parent.ShowOverlay();
                }

                await mMessageBox.ShowDialog(_parent);

                if (isCloseOverlay)
                {
                    _parent.HideOverlay();
                }
            }
            else
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (isCloseOverlay)
                    {
                        _parent.ShowOverlay();
                    }

                    await mMessageBox.ShowDialog(_parent);

                    if (isCloseOverlay)
                    {
                        _parent.HideOverlay();
                    }
                });
            }

            return mMessageBox.dataResult;
        }

        /// <summary>
        /// Compares FontName case-insensitively through ToUpper and returns the id of the first
        /// match, or -1 when nothing matches or the list is empty.
        /// </summary>
        public static long GetFontIdByName(List<GFonts> fonts, string fName)
        {
            foreach (var item in fonts)
            {
                if (item.FontName.ToUpper() == fName.ToUpper())
                    return item.id;
            }
            return -1;
        }

        /// <summary>
        /// Функция позволяющая получить текущую дату и время
        /// </summary>
        /// <returns></returns>
        public static string GetDateTimeNowMs()
        {
            // Gives the culture's short date, then H:mm:ss.fff with the hour unpadded; for example
            // 9 h 5 min 3 s 7 ms prints as 9:05:03.007.
            DateTime d = DateTime.Now;
            return String.Format("{0} {1}:{2:00}:{3:00}.{4:000}",
                d.ToShortDateString(),
                d.Hour, d.Minute, d.Second, d.Millisecond);
        }

        /// <summary>
        /// Gives the culture's short date plus its long time pattern, without milliseconds.
        /// </summary>
        public static string GetDateTimeNow()
        {
            DateTime d = DateTime.Now;
            return $"{d.ToShortDateString()} {d.ToLongTimeString()}";
        }

        public static byte[] GetAvaloniaResourceBytesSync(string resourcePath)
        {
            // Используем Avalonia AssetLoader (работает в windows и android)
            using (Stream stream = AssetLoader.Open(new Uri(resourcePath), null))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"Ресурс '{resourcePath}' не найден.");
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the local path of the one picked file. It returns null when the visual has no
        /// top level or nothing is picked, and TryGetLocalPath can itself return null.
        /// </summary>
        public async Task<string> OpenFileDialogAsync(Avalonia.Visual? visual, Settings mParam)
        {
            TopLevel? topLevel = TopLevel.GetTopLevel(visual);
            if (topLevel == null) return null;

            // The last working directory from the settings is offered as the start folder only if
            // it still exists.
            Uri? startFolderUri = mParam?.LastWorkDir is { } dir && Directory.Exists(dir)
                ? new Uri(dir)
                : null;

            var options = new FilePickerOpenOptions
            {
                Title = "Выбор файла для печати",
                SuggestedStartLocation = startFolderUri != null
                        ? await topLevel.StorageProvider.TryGetFolderFromPathAsync(startFolderUri)
                        : null,
                AllowMultiple = false
            };

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(options);

            if (files.Count >= 1)
                return files[0].TryGetLocalPath();

            return null;
        }

        /// <summary>
        /// Accepts only the listed formats, parsed with the invariant culture; the dashed, slashed
        /// and dotted forms put the day first. For example "5.3.2024" matches d.M.yyyy and gives 5
        /// March 2024, while "2024/03/05" matches no format and gives null.
        /// </summary>
        public static DateTime? GetDateTime(string strin)
        {
            DateTime dateValue = DateTime.Now;

            string[] formats = {"dd-MM-yyyy", "d-MM-yyyy", "dd-M-yyyy", "d-M-yyyy",
                                    "dd/MM/yyyy", "d/MM/yyyy", "dd/M/yyyy", "d/M/yyyy",
                                    "dd.MM.yyyy", "d.MM.yyyy", "dd.M.yyyy", "d.M.yyyy",
                                    "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"};

            if (!DateTime.TryParseExact(
                    strin,
                    formats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out dateValue))
            {
                return null;
            }
            return dateValue;
        }
    }
}
