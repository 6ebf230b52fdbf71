/*
 * Builds the field-format window's whole UI in code and resets its inputs. BuildLayout creates a
 * name scope, adds window-wide styles whose font sizes follow the window's Width and Height, and
 * puts five panels in one root grid: text, date/time, EAN, GS1 and ITF-14. InitializeComponent
 * must call BuildLayout first, because the init_format_* methods then write to the fields it
 * fills: they hide each panel and reset the inputs. The helpers Named and Cell register a name and
 * place a control in a grid cell. The small factory methods build buttons and checkboxes and hook
 * them to the class's click and change handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using System;

namespace lable_redo_v4.Views
{
    public partial class K_FieldFormatSettings : Window
    {
        /// <summary>
        /// Created at the start of BuildLayout and filled by every Named call. It is completed only
        /// after all five panels are built. Named must not run before BuildLayout, and every
        /// registered name must stay distinct; all names in this layout are.
        /// </summary>
        private NameScope _nameScope;

        /// <summary>
        /// Text-format panel and its inputs, all assigned in BuildTextFormat. The eight sort
        /// checkboxes sit in rows 0–7 of their own inner grid.
        /// </summary>
        private Grid format_text;
        private ComboBox format_text_marker;
        private TextBox format_text_sign_count;
        private TextBox format_text_content;
        private CheckBox format_text_sort_prod;
        private CheckBox format_text_sort_task;
        private CheckBox format_text_sort_user;
        private CheckBox format_text_sort_weight;
        private CheckBox format_text_sort_count;
        private CheckBox format_text_sort_date;
        private CheckBox format_text_sort_qs;
        private CheckBox format_text_sort_other;

        /// <summary>
        /// Date/time panel; its combo box items follow the pattern order used by
        /// init_format_datatime_content.
        /// </summary>
        private Grid format_datatime;
        private ComboBox format_datatime_marker;

        /// <summary>
        /// EAN panel. All seven radio buttons share one GroupName, so checking one unchecks the
        /// others.
        /// </summary>
        private Grid format_ean;
        private RadioButton format_ean_246;
        private RadioButton format_ean_66plu;
        private RadioButton format_ean_66prefix;
        private RadioButton format_ean_gtin;
        private RadioButton format_ean_dopgtin;
        private RadioButton format_ean_dopean;
        private RadioButton format_ean_dopean_weight;
        private TextBlock format_ean13p5_text;
        private AutoCompleteBox format_ean13p5;

        /// <summary>
        /// GS1 panel. Each *_checkbox has a matching input in column 2 of the same grid row, or a
        /// marker button where there is no input field.
        /// </summary>
        private Grid format_gs1;
        private ComboBox format_gs1_qc;
        /// <summary>
        /// Kept as a field so code can refer to the "no mark" item directly instead of by its
        /// index, which is 3 in format_gs1_qc.
        /// </summary>
        private ComboBoxItem noQSItem;
        private CheckBox format_gs1_nocheck;
        private CheckBox format_gs1_01_checkbox;
        private CheckBox format_gs1_02_checkbox;
        private CheckBox format_gs1_10_checkbox;
        private CheckBox format_gs1_21_checkbox;
        private CheckBox format_gs1_11_checkbox;
        private CheckBox format_gs1_17_checkbox;
        private CheckBox format_gs1_310x_checkbox;
        private CheckBox format_gs1_8005_checkbox;
        private CheckBox format_gs1_37_checkbox;
        private CheckBox format_gs1_91_checkbox;
        private CheckBox format_gs1_92_checkbox;
        private CheckBox format_gs1_93_checkbox;
        private CheckBox format_gs1_98_checkbox;
        private CheckBox format_gs1_99_checkbox;
        private ComboBox format_gs1_01;
        private TextBox format_gs1_21_text;
        private Button format_gs1_21_button;
        private TextBox format_gs1_11;
        private TextBox format_gs1_17;
        private ComboBox format_gs1_310x;
        private TextBox format_gs1_8005;
        private TextBox format_gs1_37;
        private TextBox format_gs1_91;
        private TextBox format_gs1_92;
        private TextBox format_gs1_93;
        private TextBox format_gs1_98;
        private ListBox format_gs1_content;

        /// <summary>
        /// ITF-14 panel. Its prefix combo box holds the digits 1–9, so index i means digit i + 1.
        /// </summary>
        private Grid format_itf14;
        private ComboBox format_itf14_prefix;

        /// <summary>
        /// BuildLayout has to come before the init_* calls, since they set IsVisible and Text on
        /// fields it assigns; in the other order they would throw a NullReferenceException.
        /// Field_Content is read at this moment, so it must already hold the stored format when
        /// InitializeComponent runs.
        /// </summary>
        private void InitializeComponent()
        {

            BuildLayout();

           

            init_format_text_content();
            init_format_datatime_content();
            init_format_ean_content();
            init_format_gs1_content();
            init_format_itf14_content();
        }

        // Each init_format_* hides its panel (FieldFormat_Show opens the one for the type) and
        // sets the inputs that no FillInfo* method sets.
        private void init_format_text_content()
        {
            // The five panels share one cell of the root grid. Visibility alone decides which
            // panel is shown and receives input.
            format_text.IsVisible = false;
            // The fixed sign count always starts empty; only the content box is pre-filled.
            format_text_sign_count.Text = "";
            // The text panel edits the stored format string directly, so it starts from whatever
            // Field_Content holds.
            format_text_content.Text = Field_Content;
        }

        private void init_format_datatime_content()
        {
            // If Field_Content matches none of the six patterns, Array.IndexOf returns -1 and the
            // combo box is left with no selection. For example, "D-M-y" gives index 1, the
            // two-digit-year item.
            format_datatime.IsVisible = false;
            // The patterns in Store_Clicked's order, so the stored format selects its own item.
            format_datatime_marker.SelectedIndex = Array.IndexOf(new[] { "D-M-Y", "D-M-y", "D-M-Y h:m", "D-M-Y h:m:s", "&ддмм&", "&ммдд&" }, Field_Content);
        }

        private void init_format_ean_content()
        {
            format_ean.IsVisible = false;
            // Clears the additional-code box so that no earlier text remains before a FillInfo*
            // method runs.
            format_ean13p5.Text = "";
        }

        private void init_format_gs1_content()
        {
            format_gs1.IsVisible = false;
            // The GS1 element list starts empty on every call to this method.
            format_gs1_content.Items.Clear();
        }

        private void init_format_itf14_content()
        {
            format_itf14.IsVisible = false;
            // Index -1 leaves no prefix digit selected.
            format_itf14_prefix.SelectedIndex = -1;
        }

        /// <summary>
        /// Sets up the window, its styles and the five panels, and ends by completing the name
        /// scope. Named calls made after the Complete call at the end would fail, so every named
        /// control must be created inside the Build* methods called from here.
        /// </summary>
        private void BuildLayout()
        {
            // Attaching the scope to the window makes lookups by control name resolve against the
            // names that Named registers.
            _nameScope = new NameScope();
            NameScope.SetNameScope(this, _nameScope);

            Title = "Формат поля";
            CanResize = false;
            // The icon is loaded from an embedded avares resource. AssetLoader.Open throws if that
            // asset is missing, so the window cannot be built without it.
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://lable_redo_v4/Assets/LR4.ico")));
            // The window itself is registered under a name as well, so it can be found through the
            // same scope.
            Named(this, "FieldFormatSettings");

            // Avalonia applies styles in the order they are added, and a later matching style
            // wins. That is why the class-specific TextBlock styles ("small", "big") come after
            // this general one. Values set directly on a control, such as FontWeight = SemiBold on
            // headings, still override these setters. Each font size is a MultiBinding, so it is
            // recalculated whenever the window's Width or Height changes.
            Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                    new Setter(TextBlock.FontSizeProperty, ScaledFontSize("25"))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TextBox.FontSizeProperty, ScaledFontSize("25"))
                }
            });
            // The "small" class is applied to GS1 labels, marker buttons and the GS1 action
            // buttons. The factor "40" is passed to the converter instead of "25".
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("small"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, ScaledFontSize("40"))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("tbsmall"))
            {
                Setters =
                {
                    new Setter(TextBox.FontWeightProperty, FontWeight.Light),
                    new Setter(TextBox.FontSizeProperty, ScaledFontSize("40"))
                }
            });
            // Targets TextBlocks anywhere inside "cbsmall" combo boxes, including the text of the
            // selected item. This gives the GS1 combo boxes light text shifted 10 px from the
            // left.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("cbsmall").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Light),
                    new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0)),
                    new Setter(TextBlock.FontSizeProperty, ScaledFontSize("40"))
                }
            });
            // Applies to the items shown in format_gs1_content, the only ListBox built here.
            Styles.Add(new Style(x => x.OfType<ListBox>().Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0)),
                    new Setter(TextBlock.FontSizeProperty, ScaledFontSize("40"))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("big"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, ScaledFontSize("20"))
                }
            });
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("cbbig"))
            {
                Setters =
                {
                    new Setter(ComboBox.FontSizeProperty, ScaledFontSize("20"))
                }
            });

            // The root grid has no row or column definitions, so every panel added below lands in
            // its single cell, stacked in the order added.
            var root = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(10)
            };
            // The root grid becomes the window content before the panels are added; the children
            // are attached afterwards.
            Content = root;
            root.Children.Add(BuildTextFormat());
            root.Children.Add(BuildDateTimeFormat());
            root.Children.Add(BuildEanFormat());
            root.Children.Add(BuildGs1Format());
            root.Children.Add(BuildItf14Format());

            // Completion comes after all five Build* calls, so every Named registration inside
            // them is accepted.
            _nameScope.Complete();
        }

        /// <summary>
        /// Columns 1, 3 and 5 (0.1*) and rows 2 and 4 (0.2*) are spacers. Content sits in columns
        /// 0, 2, 4 and 6, and in rows 0, 1, 3 and 5.
        /// </summary>
        private Grid BuildTextFormat()
        {
            // Named returns the same Grid it receives, which lets the field be assigned and
            // registered in one expression.
            format_text = Named(new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("Auto,0.1*,*,0.1*,*,0.1*,*"),
                RowDefinitions = new RowDefinitions("0.6*,*,0.2*,*,0.2*,1.2*")
            }, "format_text");

            // Heading over the marker picker at row 0, column 2. The heading at column 4 spans
            // three columns (4–6), across the sign-count and Add cells.
            format_text.Children.Add(Cell(new TextBlock { Margin = new Thickness(0), FontWeight = FontWeight.SemiBold, Text = "Выбор маркера" }, 0, 2));

            format_text_marker = Cell(Named(new ComboBox { Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch }, "format_text_marker"), 1, 2);
            format_text.Children.Add(format_text_marker);

            format_text.Children.Add(Cell(new TextBlock { Margin = new Thickness(0), FontWeight = FontWeight.SemiBold, Text = "Фиксированное кол-во знаков" }, 0, 4, 3));

            format_text_sign_count = Cell(Named(new TextBox { Margin = new Thickness(0) }, "format_text_sign_count"), 1, 4);
            format_text.Children.Add(format_text_sign_count);

            // The Add button sits at row 1, column 6, beside the sign-count box, and calls
            // TextAddMarker_Clicked.
            format_text.Children.Add(Cell(ActionButton("Добавить", TextAddMarker_Clicked, new Thickness(0)), 1, 6));

            // Row 3, columns 2–6. The inner grid gives the content box all remaining width (*) and
            // the clear button only its own size (Auto).
            var contentGrid = Cell(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("*")
            }, 3, 2, 5);
            format_text_content = Cell(Named(new TextBox { Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Stretch }, "format_text_content"), 0, 0);
            contentGrid.Children.Add(format_text_content);

            // The icon is stretched uniformly, so it scales with the button's size without
            // distortion.
            var clearButton = Cell(new Button
            {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Stretch,
                Padding = new Thickness(3),
                Content = new Image
                {
                    Source = new Bitmap(AssetLoader.Open(new Uri("avares://lable_redo_v4/Assets/field-format-clean-icon.png"))),
                    Stretch = Stretch.Uniform
                }
            }, 0, 1);
            clearButton.Classes.Add("b-1");
            // The button's height follows the content box's rendered height, and its width follows
            // its own height. The result is a square: a 40 px tall box yields a 40×40 button.
            clearButton.Bind(HeightProperty, new Binding("Bounds.Height") { Source = format_text_content });
            clearButton.Bind(WidthProperty, new Binding("Height") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            clearButton.Click += TextClearMarker_Clicked;
            contentGrid.Children.Add(clearButton);
            format_text.Children.Add(contentGrid);

            format_text.Children.Add(Cell(new TextBlock { Margin = new Thickness(0), FontWeight = FontWeight.SemiBold, Text = "Сортировка" }, 0, 0));

            // Cell's arguments are (row, column, columnSpan, rowSpan), so (1, 0, 1, 5) means row
            // 1, column 0, one column wide and five rows tall. The eight-row grid inside holds the
            // sort checkboxes.
            var sortGrid = Cell(new Grid { RowDefinitions = new RowDefinitions("*,*,*,*,*,*,*,*") }, 1, 0, 1, 5);
            // The third argument is the row inside sortGrid; the order 0–7 sets the on-screen
            // order of the checkboxes.
            format_text_sort_prod = SortCheckBox("format_text_sort_prod", "Продукт", 0);
            sortGrid.Children.Add(format_text_sort_prod);
            format_text_sort_task = SortCheckBox("format_text_sort_task", "Задание", 1);
            sortGrid.Children.Add(format_text_sort_task);
            format_text_sort_user = SortCheckBox("format_text_sort_user", "Пользователь", 2);
            sortGrid.Children.Add(format_text_sort_user);
            format_text_sort_weight = SortCheckBox("format_text_sort_weight", "Вес", 3);
            sortGrid.Children.Add(format_text_sort_weight);
            format_text_sort_count = SortCheckBox("format_text_sort_count", "Количество", 4);
            sortGrid.Children.Add(format_text_sort_count);
            format_text_sort_date = SortCheckBox("format_text_sort_date", "Дата", 5);
            sortGrid.Children.Add(format_text_sort_date);
            format_text_sort_qs = SortCheckBox("format_text_sort_qs", "Честный знак", 6);
            sortGrid.Children.Add(format_text_sort_qs);
            format_text_sort_other = SortCheckBox("format_text_sort_other", "Прочее", 7);
            sortGrid.Children.Add(format_text_sort_other);
            format_text.Children.Add(sortGrid);

            // The Save and Cancel buttons sit at row 5, under the sign-count and Add columns.
            format_text.Children.Add(Cell(ActionButton("Сохранить", Store_Clicked, new Thickness(0)), 5, 4));
            format_text.Children.Add(Cell(ActionButton("Отменить", Cancel_Clicked, new Thickness(0)), 5, 6));

            return format_text;
        }

        /// <summary>
        /// A two-column grid. The label, picker, example and help text span both columns, and the
        /// last row holds the action buttons.
        /// </summary>
        private Grid BuildDateTimeFormat()
        {
            format_datatime = Named(new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("*,*,*,1.5*,1.5*")
            }, "format_datatime");

            format_datatime.Children.Add(Cell(new TextBlock { Margin = new Thickness(10, 5, 0, 5), FontWeight = FontWeight.Normal, Text = "Выбор формата даты и времени" }, 0, 0, 2));

            // MinHeight 10 lets the combo box shrink with the row when the window is small.
            format_datatime_marker = Cell(Named(new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(10, 5, 10, 5),
                Padding = new Thickness(10, 0, 0, 0),
                MinHeight = 10
            }, "format_datatime_marker"), 1, 0, 2);
            // The item order must stay the same as the pattern array in
            // init_format_datatime_content. That method selects by index, so reordering either
            // list would select the wrong format.
            foreach (var pattern in new[]
            {
                "День-Месяц-Год",
                "День-Месяц-Год (2 знака)",
                "День-Месяц-Год Час:Минуты",
                "День-Месяц-Год Час:Минуты:Секунды",
                "День-Месяц",
                "Месяц-День"
            })
            {
                format_datatime_marker.Items.Add(new ComboBoxItem { Content = pattern });
            }
            format_datatime.Children.Add(format_datatime_marker);

            format_datatime.Children.Add(Cell(new TextBlock { Margin = new Thickness(10, 5, 0, 5), FontWeight = FontWeight.Normal, Text = "Пример: До 27-02-25" }, 2, 0, 2));
            format_datatime.Children.Add(Cell(new TextBlock
            {
                Margin = new Thickness(10, 5, 0, 5),
                TextWrapping = TextWrapping.Wrap,
                Text = "Выберите формат даты и времени из списка или введите его вручную. Y-год, M-месяц, D-день, h-час, m-минуты, s-секунды"
            }, 3, 0, 2));

            // This panel's confirm button is labelled "Add" but calls Store_Clicked, the same
            // handler as the Save buttons on the other panels.
            format_datatime.Children.Add(Cell(ActionButton("Добавить", Store_Clicked, new Thickness(0, 10, 10, 5)), 4, 0));
            format_datatime.Children.Add(Cell(ActionButton("Отменить", Cancel_Clicked, new Thickness(10, 10, 0, 5)), 4, 1));

            return format_datatime;
        }

        /// <summary>
        /// Eleven rows: the heading, seven radio buttons, the additional-code row, a thin spacer
        /// (0.2*), and a taller action row.
        /// </summary>
        private Grid BuildEanFormat()
        {
            format_ean = Named(new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("*,*,*,*,*,*,*,*,*,0.2*,1.5*")
            }, "format_ean");

            format_ean.Children.Add(Cell(new TextBlock { Margin = new Thickness(10, 0, 0, 0), FontWeight = FontWeight.SemiBold, Text = "Выбор формата штрих-кода" }, 0, 0, 2));

            // The last argument is the grid row. The buttons take rows 1–7 in order and each spans
            // both columns.
            format_ean_246 = EanRadioButton("format_ean_246", "Префикс товара (2 знака), PLU товара (4 знака), вес товара в граммах (6 знаков)", 1);
            format_ean.Children.Add(format_ean_246);
            format_ean_66plu = EanRadioButton("format_ean_66plu", "PLU товара (6 знаков), вес товара в граммах (6 знаков)", 2);
            format_ean.Children.Add(format_ean_66plu);
            format_ean_66prefix = EanRadioButton("format_ean_66prefix", "Префикс товара (6 знаков), вес товара в граммах (6 знаков)", 3);
            format_ean.Children.Add(format_ean_66prefix);
            format_ean_gtin = EanRadioButton("format_ean_gtin", "GTIN товара (12 знаков)", 4);
            format_ean.Children.Add(format_ean_gtin);
            format_ean_dopgtin = EanRadioButton("format_ean_dopgtin", "Дополнительный GTIN товара (12 знаков)", 5);
            format_ean.Children.Add(format_ean_dopgtin);
            format_ean_dopean = EanRadioButton("format_ean_dopean", "Дополнительный EAN13 задания (12 знаков)", 6);
            format_ean.Children.Add(format_ean_dopean);
            format_ean_dopean_weight = EanRadioButton("format_ean_dopean_weight", "Дополнительный EAN13 задания (6 знаков), вес товара в граммах (6 знаков)", 7);
            format_ean.Children.Add(format_ean_dopean_weight);

            // Label for the additional code, next to the autocomplete box in the same row 8.
            format_ean13p5_text = Cell(Named(new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Text = "Дополнительный код:"
            }, "format_ean13p5_text"), 8, 0);
            format_ean.Children.Add(format_ean13p5_text);

            // MinimumPrefixLength 0 lets suggestions open even before anything is typed. Contains
            // mode matches the typed text anywhere in a suggestion, and IsTextCompletionEnabled
            // fills in the rest of the first match.
            format_ean13p5 = Cell(Named(new AutoCompleteBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(10, 0, 0, 0),
                MinimumPrefixLength = 0,
                FilterMode = AutoCompleteFilterMode.Contains,
                IsTextCompletionEnabled = true
            }, "format_ean13p5"), 8, 1, 2);
            format_ean.Children.Add(format_ean13p5);

            // Row 9 is the 0.2* spacer, so the buttons sit in row 10 with a small gap above them.
            format_ean.Children.Add(Cell(ActionButton("Сохранить", Store_Clicked, new Thickness(0, 10, 10, 5)), 10, 0));
            format_ean.Children.Add(Cell(ActionButton("Отменить", Cancel_Clicked, new Thickness(10, 10, 0, 5)), 10, 1));

            return format_ean;
        }

        /// <summary>
        /// Five columns. Columns 0–1 hold the AI checkboxes, column 2 the matching inputs or marker
        /// buttons, and columns 3–4 the element list with its buttons. Row 0 holds the mark
        /// selector and the no-check option, row 1 the heading, and rows 2–14 one AI each.
        /// </summary>
        private Grid BuildGs1Format()
        {
            format_gs1 = Named(new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
                RowDefinitions = new RowDefinitions("*,1.2*,*,*,*,*,*,*,*,*,*,*,*,*,*")
            }, "format_gs1");

            // The QC_Changed handler is attached before the four items are added, so every later
            // selection change reaches it, including ones made by code.
            format_gs1_qc = Cell(Named(new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 20, 0)
            }, "format_gs1_qc"), 0, 0, 2);
            format_gs1_qc.Classes.Add("cbsmall");
            format_gs1_qc.SelectionChanged += QC_Changed;
            format_gs1_qc.Items.Add(new ComboBoxItem { Content = "Упрощенный ЧЗ" });
            format_gs1_qc.Items.Add(new ComboBoxItem { Content = "Полный ЧЗ" });
            format_gs1_qc.Items.Add(new ComboBoxItem { Content = "Произвольный ЧЗ" });
            // Added last, so the "no mark" item always has index 3.
            noQSItem = Named(new ComboBoxItem { Content = "Без ЧЗ" }, "noQSItem");
            format_gs1_qc.Items.Add(noQSItem);
            format_gs1.Children.Add(format_gs1_qc);

            var noCheckLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Не проверять на соответствие ЧЗ" };
            noCheckLabel.Classes.Add("small");
            // The checkbox content is a TextBlock with the "small" class, so its label follows the
            // small-font style and wraps within columns 2–4.
            format_gs1_nocheck = Cell(Named(new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0),
                Content = noCheckLabel
            }, "format_gs1_nocheck"), 0, 2, 3);
            format_gs1.Children.Add(format_gs1_nocheck);

            var header = Cell(new TextBlock { Margin = new Thickness(10, 5, 0, 5), FontWeight = FontWeight.SemiBold, Text = "Формат GS1" }, 1, 0, 4);
            header.Classes.Add("small");
            format_gs1.Children.Add(header);

            // Arguments are name, label, row, column and columnSpan. AIs (01) and (02) share row 2
            // in separate columns. Every later AI spans columns 0–1 of its own row, rows 3–14.
            format_gs1_01_checkbox = Gs1CheckBox("format_gs1_01_checkbox", "(01) GTIN", 2, 0, 1);
            format_gs1.Children.Add(format_gs1_01_checkbox);
            format_gs1_02_checkbox = Gs1CheckBox("format_gs1_02_checkbox", "(02) GTIN", 2, 1, 1);
            format_gs1.Children.Add(format_gs1_02_checkbox);
            format_gs1_10_checkbox = Gs1CheckBox("format_gs1_10_checkbox", "(10) Номер партии", 3, 0, 2);
            format_gs1.Children.Add(format_gs1_10_checkbox);
            format_gs1_21_checkbox = Gs1CheckBox("format_gs1_21_checkbox", "(21) Серийный номер", 4, 0, 2);
            format_gs1.Children.Add(format_gs1_21_checkbox);
            format_gs1_11_checkbox = Gs1CheckBox("format_gs1_11_checkbox", "(11) Дата производства", 5, 0, 2);
            format_gs1.Children.Add(format_gs1_11_checkbox);
            format_gs1_17_checkbox = Gs1CheckBox("format_gs1_17_checkbox", "(17) Дата реализации", 6, 0, 2);
            format_gs1.Children.Add(format_gs1_17_checkbox);
            format_gs1_310x_checkbox = Gs1CheckBox("format_gs1_310x_checkbox", "(310х) Вес нетто", 7, 0, 2);
            format_gs1.Children.Add(format_gs1_310x_checkbox);
            format_gs1_8005_checkbox = Gs1CheckBox("format_gs1_8005_checkbox", "(8005) МРЦ", 8, 0, 2);
            // AI (8005) is created disabled, so its checkbox cannot be ticked from the panel as
            // built.
            format_gs1_8005_checkbox.IsEnabled = false;
            format_gs1.Children.Add(format_gs1_8005_checkbox);
            format_gs1_37_checkbox = Gs1CheckBox("format_gs1_37_checkbox", "(37) Количество", 9, 0, 2);
            format_gs1.Children.Add(format_gs1_37_checkbox);
            format_gs1_91_checkbox = Gs1CheckBox("format_gs1_91_checkbox", "(91) Крипто-код", 10, 0, 2);
            format_gs1.Children.Add(format_gs1_91_checkbox);
            format_gs1_92_checkbox = Gs1CheckBox("format_gs1_92_checkbox", "(92) Крипто-код", 11, 0, 2);
            format_gs1.Children.Add(format_gs1_92_checkbox);
            format_gs1_93_checkbox = Gs1CheckBox("format_gs1_93_checkbox", "(93) Крипто-код", 12, 0, 2);
            format_gs1.Children.Add(format_gs1_93_checkbox);
            format_gs1_98_checkbox = Gs1CheckBox("format_gs1_98_checkbox", "(98) ID коробки", 13, 0, 2);
            format_gs1.Children.Add(format_gs1_98_checkbox);
            format_gs1_99_checkbox = Gs1CheckBox("format_gs1_99_checkbox", "(99) Поле пользователя", 14, 0, 2);
            format_gs1.Children.Add(format_gs1_99_checkbox);

            // Sits in row 2, column 2, beside the (01)/(02) checkboxes. Its changes go to
            // Format_Gs_01_Changed.
            format_gs1_01 = Gs1ComboBox("format_gs1_01", 2, Format_Gs_01_Changed);
            format_gs1.Children.Add(format_gs1_01);

            // The marker button for AI (10) in row 3 is not stored in a field; only its
            // Marker_10_Clicked handler ties it to the rest of the class.
            format_gs1.Children.Add(Cell(MarkerButton(Marker_10_Clicked), 3, 2));

            // Every Gs1TextBox starts disabled and can only be typed into after something enables
            // it.
            format_gs1_21_text = Gs1TextBox("format_gs1_21_text", 4);
            format_gs1.Children.Add(format_gs1_21_text);

            // Shares row 4, column 2 with format_gs1_21_text. Because the button is added later,
            // it is drawn above the text box whenever both are visible.
            format_gs1_21_button = Cell(Named(MarkerButton(Marker_21_Clicked), "format_gs1_21_button"), 4, 2);
            format_gs1.Children.Add(format_gs1_21_button);

            format_gs1_11 = Gs1TextBox("format_gs1_11", 5);
            format_gs1.Children.Add(format_gs1_11);
            format_gs1_17 = Gs1TextBox("format_gs1_17", 6);
            format_gs1.Children.Add(format_gs1_17);

            // Row 7, column 2, beside the (310x) checkbox. Its selection changes go to
            // Format_Gs_31_Changed.
            format_gs1_310x = Gs1ComboBox("format_gs1_310x", 7, Format_Gs_31_Changed);
            format_gs1.Children.Add(format_gs1_310x);

            format_gs1_8005 = Gs1TextBox("format_gs1_8005", 8);
            format_gs1.Children.Add(format_gs1_8005);
            format_gs1_37 = Gs1TextBox("format_gs1_37", 9);
            format_gs1.Children.Add(format_gs1_37);
            format_gs1_91 = Gs1TextBox("format_gs1_91", 10);
            format_gs1.Children.Add(format_gs1_91);
            format_gs1_92 = Gs1TextBox("format_gs1_92", 11);
            format_gs1.Children.Add(format_gs1_92);
            format_gs1_93 = Gs1TextBox("format_gs1_93", 12);
            format_gs1.Children.Add(format_gs1_93);
            format_gs1_98 = Gs1TextBox("format_gs1_98", 13);
            format_gs1.Children.Add(format_gs1_98);

            format_gs1.Children.Add(Cell(MarkerButton(Marker_99_Clicked), 14, 2));

            // The list's "list-main" class and the border's "border-black" class come from styles
            // not defined in this method.
            format_gs1_content = Named(new ListBox { Margin = new Thickness(5) }, "format_gs1_content");
            format_gs1_content.Classes.Add("list-main");
            // Rows 2–10 and columns 3–4: columnSpan 2 and rowSpan 9, from Cell's (row, column,
            // columnSpan, rowSpan) order.
            var contentBorder = Cell(new Border { Margin = new Thickness(10, 5, 10, 5), Child = format_gs1_content }, 2, 3, 2, 9);
            contentBorder.Classes.Add("border-black");
            format_gs1.Children.Add(contentBorder);

            // Up and Down sit in row 11 directly under the list and call the
            // FormatDatamatrixUp/Down handlers.
            format_gs1.Children.Add(Cell(ActionButton("Вверх", FormatDatamatrixUp_Clicked, new Thickness(10, 5, 10, 5), "small"), 11, 3));
            format_gs1.Children.Add(Cell(ActionButton("Вниз", FormatDatamatrixDown_Clicked, new Thickness(10, 5, 10, 5), "small"), 11, 4));
            // Save and Cancel each span rows 13–14 (rowSpan 2), one in column 3 and one in column
            // 4.
            format_gs1.Children.Add(Cell(ActionButton("Сохранить", Store_Clicked, new Thickness(10, 10, 10, 5), "small"), 13, 3, 1, 2));
            format_gs1.Children.Add(Cell(ActionButton("Отменить", Cancel_Clicked, new Thickness(10, 10, 10, 5), "small"), 13, 4, 1, 2));

            return format_gs1;
        }

        /// <summary>
        /// Two rows: the prefix label and picker on top, then Save and Cancel. The "big" and
        /// "cbbig" classes use the "20" font factor.
        /// </summary>
        private Grid BuildItf14Format()
        {
            format_itf14 = Named(new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("*,1.2*")
            }, "format_itf14");

            var prefixLabel = Cell(new TextBlock { Margin = new Thickness(10, 0, 0, 0), Text = "Префикс кода:" }, 0, 0);
            prefixLabel.Classes.Add("big");
            format_itf14.Children.Add(prefixLabel);

            format_itf14_prefix = Cell(Named(new ComboBox { Margin = new Thickness(0, 0, 10, 0) }, "format_itf14_prefix"), 0, 1);
            format_itf14_prefix.Classes.Add("cbbig");
            // The loop fills items "1" to "9", so the selected index plus one is the prefix digit:
            // index 0 is "1" and index 8 is "9".
            for (int digit = 1; digit <= 9; digit++)
            {
                format_itf14_prefix.Items.Add(new ComboBoxItem { Content = digit.ToString() });
            }
            format_itf14.Children.Add(format_itf14_prefix);

            format_itf14.Children.Add(Cell(ActionButton("Сохранить", Store_Clicked, new Thickness(10, 10, 10, 5), "big"), 1, 0));
            format_itf14.Children.Add(Cell(ActionButton("Отменить", Cancel_Clicked, new Thickness(10, 10, 10, 5), "big"), 1, 1));

            return format_itf14;
        }

        /// <summary>
        /// Each call makes a new MultiBinding that feeds the window's Width and Height, in that
        /// order, to the converter found under the key "FontSizeConverter", together with the
        /// factor string. The resource is looked up once, at the time of the call. It must
        /// therefore be reachable from this window while BuildLayout runs, since the styles call
        /// this method there.
        /// </summary>
        private MultiBinding ScaledFontSize(string factor)
        {
            var binding = new MultiBinding
            {
                Converter = (IMultiValueConverter)this.FindResource("FontSizeConverter"),
                ConverterParameter = factor
            };
            // Both bindings use this window as their source, so the font size updates whenever the
            // window is resized.
            binding.Bindings.Add(new Binding(nameof(Width)) { Source = this });
            binding.Bindings.Add(new Binding(nameof(Height)) { Source = this });
            return binding;
        }

        /// <summary>
        /// Sets Name and registers the element in _nameScope, then returns the same element with
        /// its type kept, so calls can nest inside Cell. _nameScope must already exist, which
        /// BuildLayout ensures by creating it first.
        /// </summary>
        private T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            _nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Sets the four Grid attached properties and returns the control with its type kept. Spans
        /// default to 1. Note the argument order: columnSpan comes before rowSpan.
        /// </summary>
        private static T Cell<T>(T control, int row, int column, int columnSpan = 1, int rowSpan = 1) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            Grid.SetColumnSpan(control, columnSpan);
            Grid.SetRowSpan(control, rowSpan);
            return control;
        }

        /// <summary>
        /// Builds a stretching "b-1" button whose content is a centred TextBlock. The optional
        /// class ("small" or "big") goes on the TextBlock, so it picks up the matching font-size
        /// style.
        /// </summary>
        private static Button ActionButton(string text, EventHandler<RoutedEventArgs> click, Thickness margin, string textClass = null)
        {
            var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            if (textClass != null)
                label.Classes.Add(textClass);
            var button = new Button
            {
                Margin = margin,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = label
            };
            button.Classes.Add("b-1");
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Builds a "Marker" button with rounded corners and a "small" label for a GS1 row, and
        /// hooks up the given click handler.
        /// </summary>
        private static Button MarkerButton(EventHandler<RoutedEventArgs> click)
        {
            var label = new TextBlock { TextAlignment = TextAlignment.Center, FontWeight = FontWeight.Normal, Text = "Маркер" };
            label.Classes.Add("small");
            var button = new Button
            {
                Margin = new Thickness(0, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(5),
                Content = label
            };
            button.Classes.Add("b-1");
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Places the checkbox in column 0 of the grid it is added to, which here is always the
        /// one-column sortGrid.
        /// </summary>
        private CheckBox SortCheckBox(string name, string text, int row)
        {
            return Cell(Named(new CheckBox
            {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = text }
            }, name), row, 0);
        }

        /// <summary>
        /// Gives every EAN option the same GroupName so that they behave as one choice. Each button
        /// spans both columns of format_ean so its long label can wrap across the panel.
        /// </summary>
        private RadioButton EanRadioButton(string name, string text, int row)
        {
            return Cell(Named(new RadioButton
            {
                GroupName = "format_ean_rb",
                Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = text }
            }, name), row, 0, 2);
        }

        /// <summary>
        /// All GS1 checkboxes share the CheckBox_Changed handler, so it is called for whichever AI
        /// checkbox is toggled.
        /// </summary>
        private CheckBox Gs1CheckBox(string name, string text, int row, int column, int columnSpan)
        {
            var label = new TextBlock { FontWeight = FontWeight.Normal, Text = text };
            label.Classes.Add("small");
            var box = Cell(Named(new CheckBox { Content = label }, name), row, column, columnSpan);
            box.IsCheckedChanged += CheckBox_Changed;
            return box;
        }

        /// <summary>
        /// Places the combo box in column 2 of the given row and attaches the given
        /// SelectionChanged handler. The "cbsmall" class gives it light, smaller item text.
        /// </summary>
        private ComboBox Gs1ComboBox(string name, int row, EventHandler<SelectionChangedEventArgs> changed)
        {
            var box = Cell(Named(new ComboBox { Margin = new Thickness(0, 5, 10, 5), Padding = new Thickness(0) }, name), row, 2);
            box.Classes.Add("cbsmall");
            box.SelectionChanged += changed;
            return box;
        }

        /// <summary>
        /// Places a disabled "tbsmall" text box in column 2 of the given row, next to its AI
        /// checkbox.
        /// </summary>
        private TextBox Gs1TextBox(string name, int row)
        {
            var box = Cell(Named(new TextBox { Margin = new Thickness(0, 5, 10, 5), IsEnabled = false }, name), row, 2);
            box.Classes.Add("tbsmall");
            return box;
        }
    }
}
