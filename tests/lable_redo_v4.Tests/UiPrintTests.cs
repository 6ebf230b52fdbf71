using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>Job R1: printers added in F_PrintWindow and chosen for labels, then saved.</summary>
[Collection(UiCollection.Name)]
public class UiPrintTests : UiSession
{
    [AvaloniaFact]
    public async Task NewPrintersKeepTheirLabelsInAProjectWithoutDatabase()
    {
        string slf = Path.Combine(Dir, "new.slf");
        var main = Start();
        Click(Named<ContentControl>(main, "content_container"), "Новый проект");
        var print = await Panel<F_PrintWindow>(main);
        Click(print, "Добавить");
        Click(print, "Добавить");
        Click(Named<Button>(main, "lable_icon_button"));
        Click(await MessageBox(main, "несохраненные изменения"), "Нет");
        var view = await Panel<F_LableWindow>(main);
        foreach (int printer in new[] { 1, 0 })
        {
            Click(view, "Добавить");
            Named<ComboBox>(view, "lable_printer").SelectedIndex = printer;
        }

        await SaveNewProjectToFile(main, slf);
        var stored = Stored(slf);
        var printers = stored.printer.OrderBy(p => p.id).Select(p => p.id).ToList();
        Assert.Equal([printers[1], printers[0]], stored.shild.OrderBy(l => l.id).Select(l => l.PrinterID));
    }
}
