#pragma warning disable CS0618 // ISystemDialogImpl: the old dialog service some windows use
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Dialogs;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using lable_redo_v4.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(lable_redo_v4.Tests.UiTestApp))]

namespace lable_redo_v4.Tests;

/// <summary>
/// The program's own builder and App (resources, styles, themes) on the headless platform, drawn with Skia;
/// file dialogs are Avalonia's own (the headless platform has none), so a test can type a path into them.
/// </summary>
public class UiTestApp
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .UseManagedSystemDialogs();
}

/// <summary>
/// A window's file pickers as a user answers them: the next one with the given file, later ones
/// by cancelling, as the headless platform's own (no-op) pickers do. Avalonia's storage
/// interfaces are not implementable in code, hence the proxy over the no-op provider.
/// </summary>
public class FilePickers : DispatchProxy
{
    static readonly Assembly Base = typeof(IStorageProvider).Assembly;
    readonly object noop = Activator.CreateInstance(Base.GetType("Avalonia.Platform.Storage.NoopStorageProvider")!, true)!;
    string? next;

    public static void Answer(TopLevel window, string path)
    {
        var pickers = DispatchProxy.Create<IStorageProvider, FilePickers>();
        ((FilePickers)(object)pickers).next = path;
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, pickers);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (next == null || method!.Name is not ("OpenFilePickerAsync" or "SaveFilePickerAsync"))
            return method!.Invoke(noop, args);
        var file = (IStorageFile)Activator.CreateInstance(Base.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(next))!;
        next = null;
        return method.Name == "SaveFilePickerAsync"
            ? Task.FromResult<IStorageFile?>(file)
            : Task.FromResult<IReadOnlyList<IStorageFile>>([file]);
    }
}

/// <summary>
/// UI tests run one at a time and alone: MainWindow keeps cfg.xml and local.xml in the current
/// directory, which each test points at its own temp folder.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class UiCollection
{
    public const string Name = "Headless UI";
}

/// <summary>
/// One test's run of the program: a temp folder as the current directory and the main windows it
/// opened, all closed and removed at the end.
/// </summary>
public abstract class UiSession : IDisposable
{
    readonly string oldDirectory = Directory.GetCurrentDirectory();
    readonly List<MainWindow> mains = new();
    protected readonly string Dir = Directory.CreateTempSubdirectory("lr4-ui-").FullName;

    protected UiSession() => Directory.SetCurrentDirectory(Dir);

    public void Dispose()
    {
        foreach (var main in mains)
        {
            foreach (var w in OpenWindows(main).Reverse()) w.Close();
            main.CloseAppNoAnswer();
        }
        Dispatcher.UIThread.RunJobs();
        Directory.SetCurrentDirectory(oldDirectory);
        Directory.Delete(Dir, true);
    }

    /// <summary>Starts the program's main window as App does.</summary>
    protected MainWindow Start()
    {
        var main = new MainWindow();
        mains.Add(main);
        main.Show();
        Dispatcher.UIThread.RunJobs();
        return main;
    }

    /// <summary>
    /// A project saved in a SQLite file of the temp folder (a printer, a label with a text field, a
    /// product, plus what <paramref name="fill"/> adds and <paramref name="thenStore"/> stores),
    /// opened as the recent list opens it.
    /// </summary>
    protected async Task<(MainWindow main, string slf)> OpenSavedProject(Action<DataBaseClass>? fill = null,
        Action<sql_lr4.SQL_Data, DataBaseClass>? thenStore = null)
    {
        string slf = Path.Combine(Dir, "saved.slf");
        var project = StorageProjectTests.NewProject();
        fill?.Invoke(project);
        project = StorageProjectTests.CreateProject(["", slf, "", "", "SQLite"], project);
        thenStore?.Invoke(new sql_lr4.SQL_Data(null!, slf), project);
        var main = Start();
        main.OpenProjectFile(slf);
        await WaitUntil(() => Named<TextBlock>(main, "main_project_name").Text == "saved.slf", "project opened");
        await Panel<F_PrintWindow>(main);
        return (main, slf);
    }

    /// <summary>Ctrl+S on a project with no database: stored as a SQLite file through K_DBStoreSettings, then opened.</summary>
    protected static async Task SaveNewProjectToFile(MainWindow main, string slf)
    {
        Press(main, Key.S, RawInputModifiers.Control);
        var store = await Dialog<K_DBStoreSettings>(main);
        Named<ComboBox>(store, "storeDB_type").SelectedIndex = 2;
        Named<TextBox>(store, "storeDB_db_filepath").Text = slf;
        Click(store, "Создать файл");
        Click(await MessageBox(main, "Проект сохранен"), "ОК");
        string sld = Path.ChangeExtension(Path.GetFileName(slf), ".sld");
        await WaitUntil(() => Named<TextBlock>(main, "main_project_name").Text == sld, "project opened");
    }

    /// <summary>Adds a product in F_ProductWindow without saving it.</summary>
    protected static async Task<F_ProductWindow> ProductsWithAdded(MainWindow main, string name)
    {
        Click(Named<Button>(main, "product_icon_button"));
        var view = await Panel<F_ProductWindow>(main);
        Click(view, "Добавить");
        var add = await Dialog<K_ProductSettings>(main);
        Named<TextBox>(add, "settings_product_name").Text = name;
        Click(add, "Сохранить");
        await WaitUntil(() => Named<ListBox>(view, "product_list").Items.Contains(name), "product added");
        return view;
    }

    /// <summary>The project as stored in the file, read the way the program reads it.</summary>
    protected static DataBaseClass Stored(string slf)
    {
        var data = new sql_lr4.SQL_Data(null!, slf).RestoreData(out string log);
        Assert.True(data != null, log);
        return data!;
    }

    /// <summary>The next file picker the window opens is answered with this file, as a user picks it.</summary>
    protected static void PickFile(TopLevel window, string path) => FilePickers.Answer(window, path);

    /// <summary>
    /// PickFile for the old Open/SaveFileDialog, which asks the window's pickers whether they can
    /// open or save a file first. Avalonia binds that dialog's service once per process
    /// (SystemDialog's static constructor) while each headless test has its own services, so it is
    /// bound here.
    /// </summary>
    protected static void PickFileInOldDialog(TopLevel window, string path)
    {
        const BindingFlags all = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", all)!.GetValue(null)!;
        if (locator.GetType().GetMethod("GetService", all, [typeof(Type)])!.Invoke(locator, [typeof(ISystemDialogImpl)]) == null)
        {
            var bind = locator.GetType().GetMethod("Bind", all)!.MakeGenericMethod(typeof(ISystemDialogImpl)).Invoke(locator, null)!;
            bind.GetType().GetMethod("ToSingleton", all)!.MakeGenericMethod(typeof(ISystemDialogImpl).Assembly
                .GetType("Avalonia.Controls.Platform.SystemDialogImpl")!).Invoke(bind, null);
        }
        var pickers = DispatchProxy.Create<IStorageProvider, OldDialogPickers>();
        typeof(FilePickers).GetField("next", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(pickers, path);
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, pickers);
    }

    public class OldDialogPickers : FilePickers
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name is "get_CanOpen" or "get_CanSave" ? true : base.Invoke(method, args);
    }

    /// <summary>Windows owned by the main window and by its dialogs, oldest first.</summary>
    protected static IEnumerable<Window> OpenWindows(Window owner) =>
        owner.OwnedWindows.SelectMany(w => new[] { w }.Concat(OpenWindows(w)));

    /// <summary>Runs the dispatcher until the condition holds; fails after 10 s.</summary>
    protected static async Task<T> WaitFor<T>(Func<T?> probe, string what) where T : class
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is T found) return found;
            if (clock.Elapsed > TimeSpan.FromSeconds(10)) throw new TimeoutException("Not seen: " + what);
            await Task.Delay(10);
        }
    }

    protected static Task WaitUntil(Func<bool> condition, string what) =>
        WaitFor(() => condition() ? "" : null, what);

    /// <summary>The dialog of the given kind that is open over the main window.</summary>
    protected static Task<T> Dialog<T>(MainWindow main) where T : Window =>
        WaitFor(() => OpenWindows(main).OfType<T>().LastOrDefault(w => w.IsVisible), typeof(T).Name);

    /// <summary>The open message box whose text contains the given words.</summary>
    protected static Task<K_MessageBox> MessageBox(MainWindow main, string text) =>
        WaitFor(() => OpenWindows(main).OfType<K_MessageBox>().LastOrDefault(w =>
            w.IsVisible && Named<TextBlock>(w, "msg_text").Text!.Contains(text)), "message: " + text);

    /// <summary>The panel shown in the main window once it is of the given kind.</summary>
    protected static Task<T> Panel<T>(MainWindow main) where T : Control =>
        WaitFor(() => Named<ContentControl>(main, "content_container").Content as T, typeof(T).Name);

    /// <summary>The panel of the same kind built anew, as MainWindow does once a save has finished.</summary>
    protected static Task<T> Reopened<T>(MainWindow main, T old) where T : Control =>
        WaitFor(() => Named<ContentControl>(main, "content_container").Content is T v && v != old ? v : null, typeof(T).Name + " rebuilt");

    protected static Task<Control> Panel(MainWindow main, Type view) =>
        WaitFor(() => Named<ContentControl>(main, "content_container").Content is Control c && c.GetType() == view ? c : null, view.Name);

    /// <summary>
    /// A user's click: once the control is drawn where it stands (waited for up to 5 s), the mouse
    /// goes down and up over its middle.
    /// </summary>
    protected static void Click(Control control)
    {
        var top = TopLevel.GetTopLevel(control)!;
        var clock = Stopwatch.StartNew();
        Point point;
        while (true)
        {
            top.UpdateLayout();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
            if (top.InputHitTest(point) is Visual hit && (hit == control || control.IsVisualAncestorOf(hit)))
                break;
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), $"control is covered or not shown: {control.Bounds} in {top}");
            Thread.Sleep(10);
        }
        top.MouseDown(point, MouseButton.Left);
        top.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses a key with modifiers in the window, as typed.</summary>
    protected static void Press(TopLevel top, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        top.KeyPress(key, modifiers);
        top.KeyRelease(key, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks the button of a window or view that shows the given text or tool tip.</summary>
    protected static void Click(Control root, string text) => Click(ButtonOf(root, text));

    protected static Button ButtonOf(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b =>
            b.IsEffectivelyVisible && (Equals(ToolTip.GetTip(b), text) || Equals(b.Content, text)
                || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text)));

    protected static T Named<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);
}
