/*
 * Drives the main window headlessly through the start screen, the panel buttons, the
 * unsaved-changes prompt and closing. Each test first writes cfg.xml into the session's Dir and
 * then calls Start, so the window opens with those settings. Answers to the prompt decide the
 * outcome: "Нет" discards and switches, "Отмена" keeps the current panel, and "Да" stores the
 * change in the project file. After the window closes, its size is read back from the same
 * cfg.xml.
 */
using System.Xml.Serialization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using lable_redo_v4.Views;

namespace lable_redo_v4.Tests;

/// <summary>The main window's start screen, its panels, the unsaved-changes prompt and closing.</summary>
[Collection(UiCollection.Name)]
public class UiShellTests : UiSession
{
    /// <summary>
    /// Overwrites cfg.xml in Dir with the XML form of the given Settings; the tests call it before
    /// Start so the new window reads these values.
    /// </summary>
    void WriteCfg(Settings settings)
    {
        using var writer = new StreamWriter(Path.Combine(Dir, "cfg.xml"));
        new XmlSerializer(typeof(Settings)).Serialize(writer, settings);
    }

    /// <summary>
    /// Reads cfg.xml back after the window has written it; the null-forgiving cast assumes the file
    /// holds a serialized Settings.
    /// </summary>
    Settings ReadCfg()
    {
        using var reader = new StreamReader(Path.Combine(Dir, "cfg.xml"));
        return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(reader)!;
    }

    [AvaloniaFact]
    public void StartScreenListsRecentProjectsFromCfg()
    {
        // One .sld and one .slf path in different folders, so the test checks both the order and
        // that only the file name is shown.
        string[] recent = ["/data/a/first.sld", "/data/b/second.slf"];
        WriteCfg(new Settings { ListOpenedFiles = recent.ToList() });

        var start = Assert.IsType<F_StartWindow>(Named<ContentControl>(Start(), "content_container").Content);

        var entries = Named<StackPanel>(start, "recent_list").Children.Cast<Button>().ToList();
        // Each recent entry is a Button whose Tag holds the full path, in the same order as
        // ListOpenedFiles.
        Assert.Equal(recent, entries.Select(b => (string)b.Tag!));
        // The first TextBlock inside the button's content shows just the file name, so
        // "/data/a/first.sld" is displayed as "first.sld".
        Assert.Equal("first.sld", ((TextBlock)((StackPanel)entries[0].Content!).Children[0]).Text);
        // The placeholder text is hidden once the list has entries.
        Assert.False(Named<TextBlock>(start, "recent_empty").IsVisible);
        Assert.True(ButtonOf(start, "Новый проект").IsEffectivelyEnabled);
        Assert.True(ButtonOf(start, "Открыть проект").IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public async Task PanelsSwitchAfterTheUnsavedPromptAndCloseSavesTheWindowSize()
    {
        // Windowed at 1300x800; the test later changes only the width, so the saved result must be
        // (false, 1400, 800).
        WriteCfg(new Settings { IsFullScreen = false, LastScreenSize_X = 1300, LastScreenSize_Y = 800 });
        var main = Start();
        // A new project opens on the print panel and counts as having unsaved changes, so every
        // panel switch below asks first.
        Click(Named<ContentControl>(main, "content_container"), "Новый проект");
        await Panel<F_PrintWindow>(main);
        Assert.Equal("Новый проект", Named<TextBlock>(main, "main_project_name").Text);

        (string button, Type view)[] panels =
        [
            ("lable_icon_button", typeof(F_LableWindow)), ("product_icon_button", typeof(F_ProductWindow)),
            ("task_icon_button", typeof(F_TaskWindow)), ("qc_icon_button", typeof(F_QCWindow)),
            ("db_icon_button", typeof(F_DBWindow)), ("line_icon_button", typeof(F_IntegrationWindow)),
            ("print_icon_button", typeof(F_PrintWindow)),
        ];
        // After each switch the panel's own button is disabled; the list ends on the print panel,
        // which the Cancel checks below rely on.
        foreach (var (button, view) in panels)
        {
            Click(Named<Button>(main, button));
            // "Нет" discards and lets the switch go ahead.
            Click(await MessageBox(main, "несохраненные изменения"), "Нет");
            await Panel(main, view);
            Assert.False(Named<Button>(main, button).IsEnabled);
        }

        // Cancel keeps the panel that is shown.
        Click(Named<Button>(main, "product_icon_button"));
        // "Отмена" aborts the switch, so the print panel stays in content_container.
        Click(await MessageBox(main, "несохраненные изменения"), "Отмена");
        Assert.IsType<F_PrintWindow>(Named<ContentControl>(main, "content_container").Content);
        // Opening another project asks first too.
        Click(main, "Открыть проект");
        Click(await MessageBox(main, "несохраненные изменения"), "Отмена");
        Assert.IsType<F_PrintWindow>(Named<ContentControl>(main, "content_container").Content);

        // The width is set before Close so the saved size reflects this change; the close also
        // goes through the unsaved prompt.
        main.Width = 1400;
        main.Close();
        Click(await MessageBox(main, "несохраненные изменения"), "Нет");
        // Settings are read only after the window is hidden, which is when the test expects
        // cfg.xml to be rewritten.
        await WaitUntil(() => !main.IsVisible, "main window closed");
        var saved = ReadCfg();
        Assert.Equal((false, 1400, 800), (saved.IsFullScreen, saved.LastScreenSize_X, saved.LastScreenSize_Y));
    }

    [AvaloniaFact]
    public async Task UnsavedChangesAreDiscardedOrSavedWhenSwitchingPanels()
    {
        // Opens a project that already holds the product "Товар 1" and returns the main window and
        // the path of its .slf file.
        var (main, slf) = await OpenSavedProject();
        // The product panel with "Отброшенный" added is kept so it can be compared with the panel
        // shown after the switch.
        var old = await ProductsWithAdded(main, "Отброшенный");
        Click(Named<Button>(main, "lable_icon_button"));
        Click(await MessageBox(main, "несохраненные изменения"), "Нет");
        await Panel<F_LableWindow>(main);
        var shown = await ProductsWithAdded(main, "Сохранённый");
        Click(Named<Button>(main, "lable_icon_button"));
        // After the discard a new panel instance is shown, listing only the stored product and the
        // product added now.
        Assert.NotSame(old, shown);
        Assert.Equal(["Товар 1", "Сохранённый"], Named<ListBox>(shown, "product_list").Items.Cast<string>());
        // "Да" saves before switching, so the store holds the kept name; the names are sorted
        // because the stored order is not what is being checked.
        Click(await MessageBox(main, "несохраненные изменения"), "Да");
        await Panel<F_LableWindow>(main);
        Assert.Equal(["Сохранённый", "Товар 1"], Stored(slf).productions.Select(p => p.Name).Order());
    }
}
