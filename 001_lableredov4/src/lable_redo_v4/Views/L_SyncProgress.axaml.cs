/*
 * A modal-style progress window for a sync run: worker code reports progress through SetProgress
 * and ends it with Finish, and both re-post themselves onto the UI thread when called from
 * elsewhere. The user cannot close the window until Finish runs.
 */
using System;
using Avalonia.Controls;

namespace lable_redo_v4.Views;

public partial class L_SyncProgress : Window
{
    private readonly int total;
    private bool canClose;

    public L_SyncProgress()
        : this("Синхронизация", 0)
    {
    }

    public L_SyncProgress(string title, int total)
    {
        InitializeComponent();

        Title = title;
        this.total = Math.Max(0, total);
        // The maximum is at least 1, so a zero total still gives the bar a valid range.
        sync_progressbar.Maximum = Math.Max(1, this.total);
        sync_count.Text = $"Записей: 0 из {this.total}";

        // Closing is cancelled until Finish sets canClose.
        Closing += (_, args) => args.Cancel = !canClose;
    }

    public void SetProgress(int completed, string description)
    {
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => SetProgress(completed, description));
            return;
        }

        // Updates posted after Finish are ignored.
        if (canClose)
            return;

        var value = Math.Clamp(completed, 0, total);
        var complete = total > 0 && value == total;

        // The bar spins at zero and at completion. For example, total 8 and completed 3 shows 37%,
        // because 37.5 is truncated.
        sync_progressbar.IsIndeterminate = value == 0 || complete;
        sync_progressbar.Value = value;
        sync_percent.Text = complete
            ? "Завершение"
            : value == 0 ? "Подготовка" : $"{(int)(100d * value / total)}%";
        sync_status.Text = description;
        sync_count.Text = $"Записей: {value} из {total}";
    }

    public void Finish()
    {
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(Finish);
            return;
        }

        // This must be set before Close, or the Closing handler cancels it.
        canClose = true;
        Close();
    }
}
