/*
 * Builds a project with no database from the start screen. It adds three printers and deletes one,
 * then adds three labels and deletes one, and saves the result to a SQLite file. The stored
 * project is then read back to check that the deleted printer and label are absent and that each
 * label that is left still points at the printer chosen for it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>
/// Printers added in F_PrintWindow and chosen for labels, then saved; in a project
/// with no database a deleted printer or label is not stored by the first save.
/// </summary>
[Collection(UiCollection.Name)]
public class UiPrintTests : UiSession
{
    [AvaloniaFact]
    public async Task NewPrintersKeepTheirLabelsAndDeletedOnesAreNotStoredInAProjectWithoutDatabase()
    {
        string slf = Path.Combine(Dir, "new.slf");
        var main = Start();
        Click(Named<ContentControl>(main, "content_container"), "Новый проект");
        var print = await Panel<F_PrintWindow>(main);
        // Three printers are added; index 2, the last of them, is then deleted, so two are left to
        // be stored.
        for (int i = 0; i < 3; i++) Click(print, "Добавить");
        Named<ListBox>(print, "printer_list").SelectedIndex = 2;
        Click(print, "Удалить");
        Click(await MessageBox(main, "Удалить принтер"), "Да");
        Click(Named<Button>(main, "lable_icon_button"));
        // Leaving the print panel with unsaved changes asks first; the test answers "Нет" and the
        // label panel opens.
        Click(await MessageBox(main, "несохраненные изменения"), "Нет");
        var view = await Panel<F_LableWindow>(main);
        // Each new label gets the printer at that list index: 1, 0 and 1. The deletion that
        // follows removes the label named "Новая этикетка 2" in the confirmation.
        foreach (int printer in new[] { 1, 0, 1 })
        {
            Click(view, "Добавить");
            Named<ComboBox>(view, "lable_printer").SelectedIndex = printer;
        }
        Click(view, "Удалить");
        Click(await MessageBox(main, "Удалить этикетку Новая этикетка 2?"), "Да");

        await SaveNewProjectToFile(main, slf);
        var stored = Stored(slf);
        var printers = stored.printer.OrderBy(p => p.id).Select(p => p.id).ToList();
        Assert.Equal(2, printers.Count);
        // Printers and labels are compared in id order. The two labels left chose printer 1 and
        // printer 0, so they must hold printers[1] and printers[0], in that order.
        Assert.Equal([printers[1], printers[0]], stored.shild.OrderBy(l => l.id).Select(l => l.PrinterID));
    }
}
