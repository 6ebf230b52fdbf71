/*
 * Shows a message window whose colours and icon follow MessageBoxType, shows only the buttons
 * named by MessageBoxButtons, and stores the clicked choice in dataResult before closing. The
 * Success, WarningToast and ErrorToast types turn the window into a borderless, topmost toast.
 * When it opens, a toast waits for layout, places itself near the bottom-right of its screen's
 * working area and pushes older toasts on that area upward. It then fades out after twelve seconds
 * and closes itself. A static list shared by all instances holds open toasts, oldest first, so
 * that closing one can slide the older ones back down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Svg.Skia;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Avalonia.Threading;

namespace lable_redo_v4.Views
{
    public partial class K_MessageBox : Window
    {
        public enum MessageBoxResult
        {
            Ok,
            Yes,
            No,
            Cancel,
            None
        }

        public enum MessageBoxButtons
        {
            Ok,
            Cancel,
            YesNo,
            OkCancel,
            YesNoCancel
        }

        public enum MessageBoxType
        {
            Error,
            Warning,
            Information,
            Question,
            Success,
            WarningToast,
            ErrorToast
        }

        /// <summary>
        /// Stays None when the window closes without a button click, as with the toast's own timed
        /// Close, which never sets it.
        /// </summary>
        public MessageBoxResult dataResult = MessageBoxResult.None;
        MessageBoxButtons DButtons;
        MessageBoxType DType;
        string sData = "";
        /// <summary>
        /// Pixel position applied by AdjustWindowSize; for toasts the Opened handler later replaces
        /// it.
        /// </summary>
        PixelPoint MSGBOX_POSITION = new PixelPoint(104, 90);
        private const int MSGBOX_WIDTH = 600;
        /// <summary>
        /// Toasts join this list only after they are positioned, and the Closed handler removes
        /// them, so the list order matches the on-screen stacking from top (oldest) to bottom
        /// (newest).
        /// </summary>
        private static readonly List<K_MessageBox> ActiveToasts = new();
        /// <summary>
        /// Null until the Opened handler places the toast; it is compared so that only toasts on
        /// the same working area move each other.
        /// </summary>
        private PixelRect? toastWorkingArea;
        private int toastHeight;

        public K_MessageBox(string _data, string _title, MessageBoxButtons _buttons, MessageBoxType _dtype)
        {
            AdjustWindowSize();
            InitializeComponent();

            this.sData = _data;
            this.DButtons = _buttons;
            this.DType = _dtype;

            msg_text.Text = sData;
            this.Title = _title;

            // All four buttons start hidden; the switch at the end of the constructor reveals only
            // the set for DButtons, and that switch also runs for toasts.
            bError_Cancel.IsVisible = false;
            bError_NO.IsVisible = false;
            bError_OK.IsVisible = false;
            bError_YES.IsVisible = false;

            ChangeColor(_dtype);

            if (DType == MessageBoxType.Success || DType == MessageBoxType.WarningToast || DType == MessageBoxType.ErrorToast)
            {
                ActionButtons.IsVisible = false;
                bToastClose.IsVisible = true;
                bToastClose.Foreground = DType == MessageBoxType.WarningToast
                    ? Brush.Parse("#000000")
                    : Brush.Parse("#FFFFFF");
                SystemDecorations = SystemDecorations.None;
                ShowInTaskbar = false;
                CanResize = false;
                Topmost = true;
                WindowStartupLocation = WindowStartupLocation.Manual;
                // Opacity 0 keeps the toast unseen at its initial position until the Opened
                // handler has moved it.
                Opacity = 0;

                Closed += (_, _) =>
                {
                    var index = ActiveToasts.IndexOf(this);
                    // A toast that was never registered gets no entry; this happens if no screen
                    // was found or if it closed during the wait before positioning.
                    if (index < 0)
                        return;

                    // Only entries before this one (older toasts, stacked above it) slide down by
                    // this toast's height plus the 12 px gap, closing the hole it leaves; for a
                    // 100 px toast each moves down 112 px.
                    for (var i = 0; i < index; i++)
                    {
                        var toast = ActiveToasts[i];
                        if (!toast.IsVisible)
                            continue;

                        if (toast.toastWorkingArea != toastWorkingArea)
                            continue;

                        toast.Position = new PixelPoint(toast.Position.X, toast.Position.Y + toastHeight + 12);
                    }

                    ActiveToasts.RemoveAt(index);
                };

                Opened += async (_, _) =>
                {
                    // Awaiting an empty action at Render priority lets queued render-priority work
                    // run, and the extra 150 ms delay comes before the size is read.
                    await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
                    await Task.Delay(TimeSpan.FromMilliseconds(150));

                    // Uses the owner window's screen when there is one, else the primary; if this
                    // is null the toast is neither moved nor registered but still shows and fades.
                    var screen = Owner is Window ownerWindow
                        ? Screens.ScreenFromWindow(ownerWindow)
                        : Screens.Primary;

                    if (screen != null)
                    {
                        // Frame and client sizes are in device-independent units, so they are
                        // scaled to pixels and rounded up: 300×80 at scaling 1.25 gives 375×100.
                        var size = FrameSize ?? ClientSize;
                        var width = (int)Math.Ceiling(size.Width * screen.Scaling);
                        var height = (int)Math.Ceiling(size.Height * screen.Scaling);

                        toastWorkingArea = screen.WorkingArea;
                        toastHeight = height;

                        foreach (var toast in ActiveToasts)
                        {
                            if (!toast.IsVisible)
                                continue;

                            if (toast.toastWorkingArea != toastWorkingArea)
                                continue;

                            // Every visible older toast on the same area moves up by the new
                            // toast's height plus a 12 px gap, making room at the bottom.
                            toast.Position = new PixelPoint(toast.Position.X, toast.Position.Y - height - 12);
                        }

                        // Right edge 20 px in from the working area, bottom 48 px above it: with
                        // right 1920, bottom 1040 and size 375×100 the toast lands at (1525, 892).
                        Position = new PixelPoint(
                            screen.WorkingArea.Right - width - 20,
                            screen.WorkingArea.Bottom - height - 48);

                        ActiveToasts.Add(this);
                    }

                    Opacity = 1;
                    await Task.Delay(TimeSpan.FromSeconds(12));
                    // The fade runs through 19 steps from 0.95 down to 0, 50 ms apart, so about
                    // one second; it stops early if a button already closed the window.
                    for (var step = 19; step >= 0 && IsVisible; step--)
                    {
                        Opacity = step / 20.0;
                        await Task.Delay(TimeSpan.FromMilliseconds(50));
                    }

                    // The check skips Close when the window was already closed during the fade.
                    if (IsVisible)
                        Close();
                };
            }

            switch (DButtons)
            {
                case MessageBoxButtons.Ok:
                    bError_OK.IsVisible = true;
                    break;

                case MessageBoxButtons.Cancel:
                    bError_Cancel.IsVisible = true;
                    break;

                case MessageBoxButtons.OkCancel:
                    bError_OK.IsVisible = true;
                    bError_Cancel.IsVisible = true;
                    break;

                case MessageBoxButtons.YesNo:
                    bError_YES.IsVisible = true;
                    bError_NO.IsVisible = true;
                    break;

                case MessageBoxButtons.YesNoCancel:
                    bError_YES.IsVisible = true;
                    bError_NO.IsVisible = true;
                    bError_Cancel.IsVisible = true;
                    break;

            }
        }

        /// <summary>
        /// Sets background, text colour and icon for each type; each toast type shares its colours
        /// and icon with its non-toast counterpart, and Information and Question differ only in
        /// icon.
        /// </summary>
        private void ChangeColor(MessageBoxType type)
        {
            switch (type)
            {
                case MessageBoxType.Error:
                    Background = Brush.Parse("#F22E2E");
                    msg_text.Foreground = Brush.Parse("#FFFFFF");
                    msg_img.Source = new SvgImage
                    {
                        Source = SvgSource.Load("avares://lable_redo_v4/Assets/error-icon-white.svg", null)
                    };
                    break;

                case MessageBoxType.Information:
                    Background = Brush.Parse("#BAE8FF");
                    msg_text.Foreground = Brush.Parse("#000000");
                    msg_img.Source = new SvgImage
                    {
                        Source = SvgSource.Load("avares://lable_redo_v4/Assets/error-icon-black.svg", null)
                    };
                    break;

                case MessageBoxType.Question:
                    Background = Brush.Parse("#BAE8FF");
                    msg_text.Foreground = Brush.Parse("#000000");
                    msg_img.Source = new SvgImage
                    {
                        Source = SvgSource.Load("avares://lable_redo_v4/Assets/question-icon-black.svg", null)
                    };
                    break;

                case MessageBoxType.Success:
                    Background = Brush.Parse("#1A8952");
                    msg_text.Foreground = Brush.Parse("#FFFFFF");
                    msg_img.Source = new SvgImage
                    {
                        Source = SvgSource.Load("avares://lable_redo_v4/Assets/success-icon-white.svg", null)
                    };
                    break;

                case MessageBoxType.Warning:
                    Background = Brush.Parse("#FFCC00");
                    msg_text.Foreground = Brush.Parse("#000000");
                    msg_img.Source = new SvgImage
                    {
                        Source = SvgSource.Load("avares://lable_redo_v4/Assets/error-icon-black.svg", null)
                    };
                    break;

                case MessageBoxType.WarningToast:
                    Background = Brush.Parse("#FFCC00");
                    msg_text.Foreground = Brush.Parse("#000000");
                    msg_img.Source = new SvgImage
                    {
                        Source = SvgSource.Load("avares://lable_redo_v4/Assets/error-icon-black.svg", null)
                    };
                    break;

                case MessageBoxType.ErrorToast:
                    Background = Brush.Parse("#F22E2E");
                    msg_text.Foreground = Brush.Parse("#FFFFFF");
                    msg_img.Source = new SvgImage
                    {
                        Source = SvgSource.Load("avares://lable_redo_v4/Assets/error-icon-white.svg", null)
                    };
                    break;
            }
        }

        /// <summary>
        /// Each button handler records its result first, so a caller reading dataResult after the
        /// window closes sees the choice.
        /// </summary>
        private void CloseWindowOk_Clicked(object sender, RoutedEventArgs args)
        {
            dataResult = MessageBoxResult.Ok;
            Close();
        }

        private void CloseWindowYes_Clicked(object sender, RoutedEventArgs args)
        {
            dataResult = MessageBoxResult.Yes;
            Close();
        }

        private void CloseWindowNo_Clicked(object sender, RoutedEventArgs args)
        {
            dataResult = MessageBoxResult.No;
            Close();
        }

        private void CloseWindowCancel_Clicked(object sender, RoutedEventArgs args)
        {
            dataResult = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// The toast's close button reports Ok, and closing runs the Closed handler that restacks
        /// the remaining toasts.
        /// </summary>
        private void CloseToast_Clicked(object sender, RoutedEventArgs args)
        {
            dataResult = MessageBoxResult.Ok;
            Close();
        }

        /// <summary>
        /// Called in the constructor before InitializeComponent, setting width to 600 and the start
        /// position.
        /// </summary>
        void AdjustWindowSize()
        {
            Width = MSGBOX_WIDTH;
            Position = MSGBOX_POSITION;
        }
    }
}
