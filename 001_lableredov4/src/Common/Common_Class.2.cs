/*
 * Static helpers for the UI: modal message boxes over a MainWindow, font-id lookup, current-time
 * strings, reading an Avalonia asset into bytes, an open-file picker, and parsing dates from a
 * fixed set of formats. The two short MessageBoxShow overloads delegate to the five-argument one,
 * which shows nothing when the owner window is invisible. The waiting and async variants build
 * their own K_MessageBox and read its dataResult once the dialog has ended or the wait is skipped.
 * The remaining helpers do not depend on each other or on shared state.
 */
using lable_redo_v4;
using lable_redo_v4.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace Common
{
    public class Common_Class
    {

        /// <summary>
        /// Shows an error-styled box with only an Ok button and the given caption; the return value
        /// follows the five-argument overload.
        /// </summary>
        public static K_MessageBox.MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption)
        {
            return MessageBoxShow(_parent, msg, caption, K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
        }

        /// <summary>
        /// Same as the overload above, with a fixed caption string.
        /// </summary>
        public static K_MessageBox.MessageBoxResult MessageBoxShow(MainWindow _parent, string msg)
        {
            return MessageBoxShow(_parent, msg, "Ошибка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
        }

        public static K_MessageBox.MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption, K_MessageBox.MessageBoxButtons btn, K_MessageBox.MessageBoxType er)
        {
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, btn, er);
            // When the owner window is not visible nothing is shown; the text goes to ConsoleOut
            // and None is returned, so callers can tell this case from a shown box.
            if (_parent.IsVisible)
            {
                // ShowDialog is started but not awaited, so the Ok returned next means the box was
                // opened, not that the user pressed Ok.
                mMessageBox.ShowDialog(_parent);
                return K_MessageBox.MessageBoxResult.Ok;
            }
            else
            {
                ConsoleOut.WriteLine("У вас окно невидимое!");
                return K_MessageBox.MessageBoxResult.None;
            }
        }

        /// <summary>
        /// С ожиданием результата!!!
        /// </summary>
        public static K_MessageBox.MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption, K_MessageBox.MessageBoxButtons btn, K_MessageBox.MessageBoxType er, bool isWait)
        {
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, btn, er);

            // The dialog is started before the wait choice, so with isWait false the method
            // returns whatever dataResult holds at that moment, before the user answers.
            Task dialogTask = mMessageBox.ShowDialog(_parent);
            // On the UI thread a nested dispatcher loop runs until the dialog closes; on other
            // threads it polls every 100 ms until the dialog sets a result.
            if (isWait && Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                using var cts = new System.Threading.CancellationTokenSource();
                // The continuation cancels the token when the dialog task finishes, which ends the
                // nested MainLoop and lets the method fall through to read the stored result; the
                // UI keeps processing input meanwhile.
                dialogTask.ContinueWith(_ => cts.Cancel());
                Avalonia.Threading.Dispatcher.UIThread.MainLoop(cts.Token);
            }
            else if (isWait)
            {
                // The loop has no timeout: it ends only once dataResult leaves None.
                do
                {
                    System.Threading.Thread.Sleep(100); ;
                }
                while (mMessageBox.dataResult == K_MessageBox.MessageBoxResult.None);
            }
            return mMessageBox.dataResult;
        }

        /// <summary>
        /// Awaitable variant callable from any thread; with isCloseOverlay true the dialog is
        /// wrapped in the window's ShowOverlay and HideOverlay calls, in that order.
        /// </summary>
        public static async Task<K_MessageBox.MessageBoxResult> MessageBoxShowAsync(MainWindow _parent, string msg, string caption, K_MessageBox.MessageBoxButtons btn, K_MessageBox.MessageBoxType er, bool isCloseOverlay = true)
        {
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, btn, er);


            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                // Если метод уже выполняется в UI-потоке, показать диалоговое окно напрямую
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
                // From a background thread the whole show sequence is posted to the Avalonia UI
                // thread, because windows may only be touched there; the overlay calls keep the
                // same order as on the direct path.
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

            // Возвращаем результат после закрытия окна
            return mMessageBox.dataResult;
        }

        /// <summary>
        /// Both names are upper-cased before comparing, so the match ignores case, and the id of
        /// the first match is returned; -1 means no font has that name. Example: fName "arial"
        /// matches a font whose FontName is "ARIAL".
        /// </summary>
        public static Int64 GetFontIdByName(List<Common.GFonts> fonts, string fName)//поиск идентификатора  по имени шрифта
        {
            foreach (GFonts f in fonts)
            {
                if (f.FontName.ToUpper() == fName.ToUpper())
                    return f.id;
            }
            return -1;
        }
        /// <summary>
        /// The culture's short date is followed by a time whose minutes and seconds are padded to
        /// two digits and milliseconds to three, while the hour is not padded, e.g. 9:05:03.042
        /// after the date.
        /// </summary>
        public static string GetDateTimeNowMs()
        {
            DateTime mDT = DateTime.Now;
            string str = string.Format("{0} {1}:{2:00}:{3:00}.{4:000}"
                , mDT.ToShortDateString()
                ,mDT.Hour ,mDT.Minute ,mDT.Second ,mDT.Millisecond);
            return str;
        }
        /// <summary>
        /// Short date and long time in the current culture, without milliseconds.
        /// </summary>
        public static string GetDateTimeNow()
        {
            DateTime mDT = DateTime.Now;
            return string.Format("{0} {1}", mDT.ToShortDateString(), mDT.ToLongTimeString());
        }
        public static byte[] GetAvaloniaResourceBytesSync(string resourcePath)
        {
            // Создаем URI для ресурса
            var uri = new Uri(resourcePath);

            // Загружаем ресурс синхронно
            using var stream = Avalonia.Platform.AssetLoader.Open(uri);

            // Проверяем, что ресурс загружен
            if (stream == null)
            {
                throw new FileNotFoundException($"Ресурс '{resourcePath}' не найден.");
            }

            // Читаем поток в массив байтов
            using var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }
        /// <summary>
        /// Returns the local path of the single chosen file, or null when the visual has no
        /// top-level, the user picks nothing, or the item has no local path; mParam may be null.
        /// </summary>
        public async Task<string> OpenFileDialogAsync(Avalonia.Visual visual, Settings? mParam)
        {
            var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(visual);
            if (topLevel == null)
                return null;

            // The last working directory is suggested as the start location only if it still
            // exists on disk; otherwise the picker gets no suggestion.
            Uri FolderPath = mParam?.LastWorkDir is string path && Directory.Exists(path)
                ? new Uri(mParam?.LastWorkDir)
                : null;
            // Запускаем диалоговое окно для выборки файлов
            var storageProvider = topLevel.StorageProvider;
            var options = new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Выбор файла для печати",
                SuggestedStartLocation = FolderPath != null ? await topLevel.StorageProvider.TryGetFolderFromPathAsync(FolderPath) : null,
                AllowMultiple = false
            };

            var result = await storageProvider.OpenFilePickerAsync(options);

            // Возвращаем путь к выбранному файлу или null, если ничего не выбрано
            if (result.Count >= 1)
            {
                var filePath = result[0]?.TryGetLocalPath();
                if (filePath != null)
                {
                    return filePath;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts day-first dates with '-', '/' or '.' separators and one- or two-digit day and
        /// month, plus year-first dates with an optional time. Parsing uses InvariantCulture, and
        /// any text that matches none of the formats exactly yields null.
        /// </summary>
        public static DateTime? GetDateTime(string strin)
        {
            DateTime res = DateTime.Now;
            string[] formats = { "dd-MM-yyyy", "d-MM-yyyy", "dd-M-yyyy", "d-M-yyyy",
                                  "dd/MM/yyyy", "d/MM/yyyy", "dd/M/yyyy", "d/M/yyyy",
                                  "dd.MM.yyyy", "d.MM.yyyy", "dd.M.yyyy", "d.M.yyyy",
                                  "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"};

            // The initial DateTime.Now is overwritten through the out parameter, so it never
            // reaches the caller.
            if (DateTime.TryParseExact(strin, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out res))
            {
                return res;
            }
            else
            {
                return null;
            }
        }

    }
}
