/*
 * Builds the whole window in code instead of from markup. PopulateLayout creates one name scope,
 * sets the window properties and styles, and stacks three section grids in the same cell of one
 * root grid. Each Build method lays out its grid with the Create helpers, which set margins, names
 * and classes, and with Place, which sets row, column and spans. Every named control goes through
 * Named, so InitializeComponent can look it up once PopulateLayout has attached and completed the
 * scope. Selection and click events are wired to handlers on the window instance while the layout
 * is being built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace lable_redo_v4.Views;

public partial class K_PrintInLine : Window
{
    /// <summary>
    /// Filled only by InitializeComponent from the name scope. A field stays null if its name
    /// string there differs from the one passed to Named in the builders.
    /// </summary>
    private Grid print_in_line;
    private ComboBox printinline_products;
    private ComboBox printinline_printers;
    private ComboBox printinline_shilds;
    private TextBox printinline_count;
    private TextBox printinline_bufer;
    private ProgressBar printinline_progressbar;
    private ShildImgControl printinline_shild_preview;
    private Button printinline_button_print;
    private Button printinline_button_cancel;
    private Button printinline_button_exit;
    private Grid print_in_line_qc;
    private ComboBox printinline_qc_products;
    private ComboBox printinline_qc_printers;
    private ComboBox printinline_qc_shilds;
    private TextBox printinline_qc_available;
    private TextBox printinline_qc_count;
    private TextBox printinline_qc_bufer;
    private ProgressBar printinline_qc_progressbar;
    private ShildImgControl printinline_qc_shild_preview;
    private Button printinline_qc_button_print;
    private Button printinline_qc_button_cancel;
    private Button printinline_qc_button_exit;
    private Grid print_from_file_qc;
    private TextBox printfromfile_qc_filename;
    private ComboBox printfromfile_qc_products;
    private ComboBox printfromfile_qc_printers;
    private ComboBox printfromfile_qc_shilds;
    private TextBox printfromfile_qc_available;
    private TextBox printfromfile_qc_bufer;
    private ProgressBar printfromfile_qc_profressbar;
    private ShildImgControl printfromfile_qc_shild_preview;
    private Button printfromfile_qc_button_cancel;
    private Button printfromfile_qc_button_print;
    private Button printfromfile_qc_button_exit;

    /// <summary>
    /// The window has no .axaml: the layout is built by PopulateLayout and the named controls
    /// are taken from its name scope.
    /// </summary>
    private void InitializeComponent()
    {
        PopulateLayout(null, this);
        var nameScope = NameScope.GetNameScope(this);
        print_in_line = nameScope.Find<Grid>("print_in_line");
        printinline_products = nameScope.Find<ComboBox>("printinline_products");
        printinline_printers = nameScope.Find<ComboBox>("printinline_printers");
        printinline_shilds = nameScope.Find<ComboBox>("printinline_shilds");
        printinline_count = nameScope.Find<TextBox>("printinline_count");
        printinline_bufer = nameScope.Find<TextBox>("printinline_bufer");
        printinline_progressbar = nameScope.Find<ProgressBar>("printinline_progressbar");
        printinline_shild_preview = nameScope.Find<ShildImgControl>("printinline_shild_preview");
        printinline_button_print = nameScope.Find<Button>("printinline_button_print");
        printinline_button_cancel = nameScope.Find<Button>("printinline_button_cancel");
        printinline_button_exit = nameScope.Find<Button>("printinline_button_exit");
        print_in_line_qc = nameScope.Find<Grid>("print_in_line_qc");
        printinline_qc_products = nameScope.Find<ComboBox>("printinline_qc_products");
        printinline_qc_printers = nameScope.Find<ComboBox>("printinline_qc_printers");
        printinline_qc_shilds = nameScope.Find<ComboBox>("printinline_qc_shilds");
        printinline_qc_available = nameScope.Find<TextBox>("printinline_qc_available");
        printinline_qc_count = nameScope.Find<TextBox>("printinline_qc_count");
        printinline_qc_bufer = nameScope.Find<TextBox>("printinline_qc_bufer");
        printinline_qc_progressbar = nameScope.Find<ProgressBar>("printinline_qc_progressbar");
        printinline_qc_shild_preview = nameScope.Find<ShildImgControl>("printinline_qc_shild_preview");
        printinline_qc_button_print = nameScope.Find<Button>("printinline_qc_button_print");
        printinline_qc_button_cancel = nameScope.Find<Button>("printinline_qc_button_cancel");
        printinline_qc_button_exit = nameScope.Find<Button>("printinline_qc_button_exit");
        print_from_file_qc = nameScope.Find<Grid>("print_from_file_qc");
        printfromfile_qc_filename = nameScope.Find<TextBox>("printfromfile_qc_filename");
        printfromfile_qc_products = nameScope.Find<ComboBox>("printfromfile_qc_products");
        printfromfile_qc_printers = nameScope.Find<ComboBox>("printfromfile_qc_printers");
        printfromfile_qc_shilds = nameScope.Find<ComboBox>("printfromfile_qc_shilds");
        printfromfile_qc_available = nameScope.Find<TextBox>("printfromfile_qc_available");
        printfromfile_qc_bufer = nameScope.Find<TextBox>("printfromfile_qc_bufer");
        printfromfile_qc_profressbar = nameScope.Find<ProgressBar>("printfromfile_qc_profressbar");
        printfromfile_qc_shild_preview = nameScope.Find<ShildImgControl>("printfromfile_qc_shild_preview");
        printfromfile_qc_button_cancel = nameScope.Find<Button>("printfromfile_qc_button_cancel");
        printfromfile_qc_button_print = nameScope.Find<Button>("printfromfile_qc_button_print");
        printfromfile_qc_button_exit = nameScope.Find<Button>("printfromfile_qc_button_exit");
    }

    /// <summary>
    /// Builds the controls, then attaches the scope to root. The scope must be set and completed
    /// before InitializeComponent can look anything up in it.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, K_PrintInLine root)
    {
        // One scope is shared by all three sections, so every name registered through Named must
        // be unique across the whole window, not just within its section.
        var nameScope = new NameScope();
        // The controls are built between BeginInit and EndInit, so the window is initialised only
        // once, after its styles and content are in place.
        root.BeginInit();

        root.CanResize = false;
        root.Title = "K_PrintInLine";
        Named(nameScope, root, "PrintInLine");
        root.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://lable_redo_v4/Assets/LR4.ico")));
        // Added before the local TextBlock and TextBox styles. Where both set the same property on
        // the same type, the later local setters win.
        root.Styles.Add(SharedStyles.Build(serviceProvider));

        var textBlockStyle = new Style(x => x.OfType<TextBlock>());
        textBlockStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
        textBlockStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        textBlockStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        textBlockStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Normal));
        // Text size is not fixed; it is bound to the window's width and height through
        // CreateFontSizeBinding.
        textBlockStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, CreateFontSizeBinding(root)));
        root.Styles.Add(textBlockStyle);

        var textBoxStyle = new Style(x => x.OfType<TextBox>());
        textBoxStyle.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, CreateFontSizeBinding(root)));
        root.Styles.Add(textBoxStyle);

        // All three section grids go into row 0, column 0 of this grid and overlap. Which one the
        // user sees depends on the visibility of the three named section grids.
        var rootGrid = new Grid();
        root.Content = rootGrid;
        rootGrid.Children.Add(BuildPrintInLine(root, nameScope));
        rootGrid.Children.Add(BuildPrintInLineQc(root, nameScope));
        rootGrid.Children.Add(BuildPrintFromFileQc(root, nameScope));

        root.EndInit();
        // The scope is attached after EndInit and completed last. Complete closes the scope to
        // further registrations.
        NameScope.SetNameScope(root, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Section grid with 3 columns and 9 rows (0 to 8). Selecting a product or a label calls the
    /// window's change handlers.
    /// </summary>
    private static Grid BuildPrintInLine(K_PrintInLine root, INameScope scope)
    {
        // Star widths are shares of the free space. With 0.5*, 0.5* and 0.8*, the preview column
        // gets 0.8 / 1.8, about 44 percent of the width.
        var grid = CreateSectionGrid(scope, "print_in_line", "0.5*,0.5*,0.8*", "*,0.6*,*,0.6*,*,*,*,*,*");

        Place(grid, CreateLabel("Товар:", false), 0, 0);
        var products = Place(grid, CreateComboBox(scope, "printinline_products", new Thickness(5, 5, 10, 5)), 0, 1, 2);
        products.SelectionChanged += root.PrintInLine_ProductionChanged;

        Place(grid, CreateLabel("Принтер:", true), 1, 0);
        Place(grid, CreateComboBox(scope, "printinline_printers", new Thickness(5)), 2, 0, 2);

        Place(grid, CreateLabel("Этикетка:", true), 3, 0);
        var shilds = Place(grid, CreateComboBox(scope, "printinline_shilds", new Thickness(5)), 4, 0, 2);
        shilds.SelectionChanged += root.PrintInLine_ShildsChanged;

        Place(grid, CreateLabel("Количество:", false), 5, 0);
        Place(grid, CreateTextBox(scope, "printinline_count", new Thickness(5), true), 5, 1);

        Place(grid, CreateLabel("Размер буфера:", false), 6, 0);
        Place(grid, CreateTextBox(scope, "printinline_bufer", new Thickness(5), true), 6, 1);

        Place(grid, CreateProgressBar(scope, "printinline_progressbar"), 7, 0, 2);
        // Row 1, column 2, row span 8, so the preview fills rows 1 to 8 of the third column beside
        // the inputs.
        Place(grid, CreatePreview(scope, "printinline_shild_preview"), 1, 2, 1, 8);

        // The print and cancel buttons share cell (8, 0) and overlap. The one added later, cancel,
        // is drawn on top.
        Place(grid, CreateButton(scope, "printinline_button_print", "Печать", root.Print_Clicked), 8, 0);
        Place(grid, CreateButton(scope, "printinline_button_cancel", "Отмена", root.Cancel_Clicked), 8, 0);
        Place(grid, CreateButton(scope, "printinline_button_exit", "Выход", root.Exit_Clicked), 8, 1);

        return grid;
    }

    /// <summary>
    /// Same layout as BuildPrintInLine with one extra read-only row, so there are 10 rows and the
    /// progress bar and buttons move down one row.
    /// </summary>
    private static Grid BuildPrintInLineQc(K_PrintInLine root, INameScope scope)
    {
        var grid = CreateSectionGrid(scope, "print_in_line_qc", "0.5*,0.5*,0.8*", "*,0.6*,*,0.6*,*,*,*,*,*,*");

        Place(grid, CreateLabel("Товар:", false), 0, 0);
        var products = Place(grid, CreateComboBox(scope, "printinline_qc_products", new Thickness(5, 5, 10, 5)), 0, 1, 2);
        products.SelectionChanged += root.PrintInLineQC_ProductionChanged;

        Place(grid, CreateLabel("Принтер:", true), 1, 0);
        Place(grid, CreateComboBox(scope, "printinline_qc_printers", new Thickness(5)), 2, 0, 2);

        Place(grid, CreateLabel("Этикетка:", true), 3, 0);
        var shilds = Place(grid, CreateComboBox(scope, "printinline_qc_shilds", new Thickness(5)), 4, 0, 2);
        shilds.SelectionChanged += root.PrintInLineQC_ShildsChanged;

        Place(grid, CreateLabel("Доступно:", false), 5, 0);
        // Passing false disables the box, which makes it display-only.
        Place(grid, CreateTextBox(scope, "printinline_qc_available", new Thickness(5), false), 5, 1);

        Place(grid, CreateLabel("Количество:", false), 6, 0);
        Place(grid, CreateTextBox(scope, "printinline_qc_count", new Thickness(5), true), 6, 1);

        Place(grid, CreateLabel("Размер буфера:", false), 7, 0);
        Place(grid, CreateTextBox(scope, "printinline_qc_bufer", new Thickness(5), true), 7, 1);

        Place(grid, CreateProgressBar(scope, "printinline_qc_progressbar"), 8, 0, 2);
        // Row span 9 runs from row 1 to the last row, 9.
        Place(grid, CreatePreview(scope, "printinline_qc_shild_preview"), 1, 2, 1, 9);

        // The exit button shares its handler with the other two sections, but print and cancel use
        // their own handlers here.
        Place(grid, CreateButton(scope, "printinline_qc_button_print", "Печать", root.Print_Clicked_QS), 9, 0);
        Place(grid, CreateButton(scope, "printinline_qc_button_cancel", "Отмена", root.Cancel_Clicked_QS), 9, 0);
        Place(grid, CreateButton(scope, "printinline_qc_button_exit", "Выход", root.Exit_Clicked), 9, 1);

        return grid;
    }

    /// <summary>
    /// Four columns and 12 rows. The extra narrow column 3 holds the file search button next to the
    /// file name box.
    /// </summary>
    private static Grid BuildPrintFromFileQc(K_PrintInLine root, INameScope scope)
    {
        var grid = CreateSectionGrid(scope, "print_from_file_qc", "0.5*,0.5*,0.6*,0.2*", "*,*,0.6*,*,0.6*,*,*,*,*,*,*,*");

        Place(grid, CreateLabel("Название файла:", false), 0, 0);
        Place(grid, CreateTextBox(scope, "printfromfile_qc_filename", new Thickness(5, 5, 0, 5), true), 0, 1, 2);

        // Built by hand rather than with CreateButton because its content is an image loaded from
        // the app assets, not text.
        var searchButton = new Button { Margin = new Thickness(5, 5, 10, 5) };
        searchButton.Classes.Add("b-1");
        Named(scope, searchButton, "storeDB_search");
        searchButton.Click += root.PrintFromFile_OpenFileClicked;
        var searchImage = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://lable_redo_v4/Assets/search.png"))),
            Margin = new Thickness(2)
        };
        searchImage.Classes.Add("b-icons-img");
        searchButton.Content = searchImage;
        Place(grid, searchButton, 0, 3);

        Place(grid, CreateLabel("Товар:", false), 1, 0);
        var products = Place(grid, CreateComboBox(scope, "printfromfile_qc_products", new Thickness(5, 5, 10, 5)), 1, 1, 3);
        products.SelectionChanged += root.PrintFromFileQC_ProductionChanged;

        Place(grid, CreateLabel("Принтер:", true), 2, 0);
        Place(grid, CreateComboBox(scope, "printfromfile_qc_printers", new Thickness(5)), 3, 0, 2);

        Place(grid, CreateLabel("Этикетка:", true), 4, 0);
        var shilds = Place(grid, CreateComboBox(scope, "printfromfile_qc_shilds", new Thickness(5)), 5, 0, 2);
        shilds.SelectionChanged += root.PrintFromFileQC_ShildsChanged;

        Place(grid, CreateLabel("Доступно:", false), 6, 0);
        Place(grid, CreateTextBox(scope, "printfromfile_qc_available", new Thickness(5), false), 6, 1);

        Place(grid, CreateLabel("Размер буфера:", false), 7, 0);
        Place(grid, CreateTextBox(scope, "printfromfile_qc_bufer", new Thickness(5), true), 7, 1);

        // Unlike the other inputs, this check box is not passed to Named, so it cannot be found in
        // the name scope.
        var fnc1CheckBox = new CheckBox
        {
            Margin = new Thickness(10, 0, 0, 0),
            Content = new TextBlock { Text = "Добавить FNC1 (для GS1)" }
        };
        Place(grid, fnc1CheckBox, 8, 0, 2);

        Place(grid, CreateProgressBar(scope, "printfromfile_qc_profressbar"), 9, 0, 2);
        // Row 2, column 2, column span 2, row span 9: the preview covers rows 2 to 10 across
        // columns 2 and 3.
        Place(grid, CreatePreview(scope, "printfromfile_qc_shild_preview"), 2, 2, 2, 9);

        // Cancel is added before print in the shared cell (10, 0), so here print is drawn on top,
        // the reverse of the other two sections.
        Place(grid, CreateButton(scope, "printfromfile_qc_button_cancel", "Отмена", root.Cancel_Clicked_QS), 10, 0);
        Place(grid, CreateButton(scope, "printfromfile_qc_button_print", "Печать", root.Print_Clicked_QSFromFile), 10, 0);
        Place(grid, CreateButton(scope, "printfromfile_qc_button_exit", "Выход", root.Exit_Clicked), 10, 1);

        return grid;
    }

    /// <summary>
    /// Both window dimensions feed one converter, found by resource key, together with the fixed
    /// parameter "35". Any resize re-evaluates the font size for every TextBlock and TextBox styled
    /// with it.
    /// </summary>
    private static MultiBinding CreateFontSizeBinding(K_PrintInLine root)
    {
        var binding = new MultiBinding
        {
            Converter = root.FindResource("FontSizeConverter") as IMultiValueConverter,
            ConverterParameter = "35"
        };
        // nameof(Width) gives the string "Width", which is bound against root through Source, not
        // the DataContext.
        binding.Bindings.Add(new Binding(nameof(Width)) { Source = root });
        binding.Bindings.Add(new Binding(nameof(Height)) { Source = root });
        return binding;
    }

    /// <summary>
    /// The column and row strings use the Grid definition syntax, for example "*,0.6*": one entry
    /// per column or row.
    /// </summary>
    private static Grid CreateSectionGrid(INameScope scope, string name, string columns, string rows)
    {
        var grid = new Grid
        {
            Margin = new Thickness(5),
            ColumnDefinitions = new ColumnDefinitions(columns),
            RowDefinitions = new RowDefinitions(rows)
        };
        return Named(scope, grid, name);
    }

    /// <summary>
    /// alignBottom is used for labels that sit on their own row above a combo box, so they hug the
    /// control below them.
    /// </summary>
    private static TextBlock CreateLabel(string text, bool alignBottom)
    {
        var label = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            Text = text
        };
        if (alignBottom)
        {
            label.VerticalAlignment = VerticalAlignment.Bottom;
        }
        return label;
    }

    private static ComboBox CreateComboBox(INameScope scope, string name, Thickness margin)
    {
        return Named(scope, new ComboBox { Margin = margin, HorizontalAlignment = HorizontalAlignment.Stretch }, name);
    }

    private static TextBox CreateTextBox(INameScope scope, string name, Thickness margin, bool isEnabled)
    {
        // The margin and enabled state are fixed here; only the name is looked up later.
        return Named(scope, new TextBox { Margin = margin, IsEnabled = isEnabled }, name);
    }

    /// <summary>
    /// The range is 0 to 100 and ShowProgressText is on, so a value such as 37 displays as a
    /// percentage.
    /// </summary>
    private static ProgressBar CreateProgressBar(INameScope scope, string name)
    {
        var progressBar = new ProgressBar
        {
            Margin = new Thickness(10, 0, 10, 0),
            Minimum = 0,
            Maximum = 100,
            ShowProgressText = true
        };
        return Named(scope, progressBar, name);
    }

    /// <summary>
    /// Returns the Border, not the preview control, so Place positions the border. The name, and
    /// with it the preview field, refers to the inner ShildImgControl.
    /// </summary>
    private static Border CreatePreview(INameScope scope, string name)
    {
        var preview = new ShildImgControl
        {
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Named(scope, preview, name);
        var border = new Border { Child = preview };
        border.Classes.Add("border-black");
        return border;
    }

    /// <summary>
    /// The handler is subscribed here, once per button. Building the layout twice would create new
    /// buttons, not double subscriptions.
    /// </summary>
    private static Button CreateButton(INameScope scope, string name, string text, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button
        {
            Margin = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Named(scope, button, name);
        button.Classes.Add("b-1");
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Returns the same control typed as T, so callers can place a control and attach events in one
    /// expression.
    /// </summary>
    private static T Place<T>(Grid grid, T control, int row, int column, int columnSpan = 1, int rowSpan = 1) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        // Spans of 1 are left unset because 1 is already the grid's default span.
        if (columnSpan > 1)
        {
            Grid.SetColumnSpan(control, columnSpan);
        }
        if (rowSpan > 1)
        {
            Grid.SetRowSpan(control, rowSpan);
        }
        grid.Children.Add(control);
        return control;
    }

    /// <summary>
    /// Sets Name so that styles and lookups by name work, and registers the element in the scope
    /// that InitializeComponent later searches.
    /// </summary>
    private static T Named<T>(INameScope scope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        // Registering a name that is already in the scope throws, so a duplicated name in any
        // builder stops the window from being built.
        scope.Register(name, element);
        return element;
    }
}
