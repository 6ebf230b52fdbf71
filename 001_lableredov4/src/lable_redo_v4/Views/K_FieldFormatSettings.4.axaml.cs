/*
 * Builds the whole "Формат поля" window in code: window settings, a set of styles, and five format
 * panels placed in one root grid. BuildLayout is the entry point; each Build…Panel method fills
 * its own Grid and registers the named controls into one shared NameScope. The static helpers
 * below do the repeated work: naming, grid placement, and creating buttons, check boxes and text
 * boxes. That NameScope is only attached to the window and completed after every panel is built,
 * so all Register calls must happen before that point. Font sizes come from a converter resource
 * fed with the window's width and height.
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
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Svg.Skia;

namespace lable_redo_v4.Views
{
    public partial class K_FieldFormatSettings : Window
    {
        /// <summary>
        /// Creates the window's content tree from scratch; it assumes it runs once per window,
        /// since a second run would register every name again.
        /// </summary>
        private void BuildLayout()
        {
            // One scope collects every named control of all five panels, so each name passed to
            // Register must be unique across the whole window.
            var nameScope = new NameScope();

            Title = "Формат поля";
            CanResize = false;
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://lable_redo_v4/Assets/LR4.ico")));
            // The window itself is registered like any other control, so it can be looked up by
            // name through the same scope.
            Register(nameScope, "FieldFormatSettings", this);

            // Entries added later to the same Styles collection win over earlier ones for the same
            // property. The class-specific styles below ("small", "tbsmall", "big", "cbbig")
            // therefore come after these base TextBlock and TextBox styles, so their font size
            // overrides the base one.
            Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                    new Setter(TextBlock.FontSizeProperty, FontSizeBinding("25"))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, FontSizeBinding("25"))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("small"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, FontSizeBinding("40"))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("tbsmall"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Light),
                    new Setter(TemplatedControl.FontSizeProperty, FontSizeBinding("40"))
                }
            });
            // Targets every TextBlock inside a ComboBox with class "cbsmall", which includes the
            // selected-item text, and gives it the same light size as the "tbsmall" text boxes.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("cbsmall").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Light),
                    new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0)),
                    new Setter(TextBlock.FontSizeProperty, FontSizeBinding("40"))
                }
            });
            // Applies to any TextBlock nested in any ListBox, such as the items of the GS1 content
            // list, without the list needing a class.
            Styles.Add(new Style(x => x.OfType<ListBox>().Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0)),
                    new Setter(TextBlock.FontSizeProperty, FontSizeBinding("40"))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("big"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, FontSizeBinding("20"))
                }
            });
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("cbbig"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, FontSizeBinding("20"))
                }
            });

            // The root grid has no row or column definitions, and none of the panels sets a row or
            // column. All five panels share the single cell and are drawn in the order added, with
            // later ones over earlier ones unless a panel is hidden.
            var root = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(10)
            };
            Content = root;

            root.Children.Add(BuildTextPanel(nameScope));
            root.Children.Add(BuildDateTimePanel(nameScope));
            root.Children.Add(BuildEanPanel(nameScope));
            root.Children.Add(BuildGs1Panel(nameScope));
            root.Children.Add(BuildItf14Panel(nameScope));

            // Attaching the scope to the window is what makes the registered names resolvable from
            // it. Complete marks the scope as finished, so no further names can be registered
            // after this line.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Lays out the text-field panel on a 7-column grid. The 0.1* columns and the 0.2* rows
        /// only add spacing. Content sits in columns 0, 2, 4 and 6, and in rows 0, 1, 3 and 5.
        /// </summary>
        private Grid BuildTextPanel(INameScope nameScope)
        {
            var panel = Register(nameScope, "format_text", new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("Auto,0.1*,*,0.1*,*,0.1*,*"),
                RowDefinitions = new RowDefinitions("0.6*,*,0.2*,*,0.2*,1.2*")
            });

            // The marker label and its ComboBox share column 2, in rows 0 and 1. The ComboBox gets
            // no items here.
            Place(panel, new TextBlock { Margin = new Thickness(0), FontWeight = FontWeight.SemiBold, Text = "Выбор маркера" }, 0, 2);
            Place(panel, Register(nameScope, "format_text_marker", new ComboBox
            {
                Margin = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch
            }), 1, 2);

            // This label spans columns 4–6, so it sits above both the sign-count box in column 4
            // and the add button in column 6.
            Place(panel, new TextBlock { Margin = new Thickness(0), FontWeight = FontWeight.SemiBold, Text = "Фиксированное кол-во знаков" }, 0, 4, 3);
            Place(panel, Register(nameScope, "format_text_sign_count", new TextBox { Margin = new Thickness(0) }), 1, 4);
            Place(panel, ActionButton("Добавить", TextAddMarker_Clicked, new Thickness(0)), 1, 6);

            // A nested two-column grid holds the content text box and the clear button. It spans
            // columns 2–6 of row 3, so the star column gives the text box all the width the square
            // button does not take.
            var contentGrid = Place(panel, new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("*")
            }, 3, 2, 5);

            var textContent = Place(contentGrid, Register(nameScope, "format_text_content", new TextBox
            {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Stretch
            }), 0, 0);

            var clearButton = new Button
            {
                Classes = { "b-1" },
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Stretch,
                Padding = new Thickness(3),
                Content = new Image
                {
                    Source = new SvgImage { Source = SvgSource.Load("/Assets/field-format-clean-icon.svg", new Uri("avares://lable_redo_v4/")) },
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(3, 3, 5, 3)
                }
            };
            // The button's height follows the text box's laid-out height, and its width then
            // copies its own height. This keeps it square: a text box measured 48 high yields a
            // 48×48 button.
            clearButton.Bind(Layoutable.HeightProperty, new Binding("Bounds.Height") { Source = textContent });
            clearButton.Bind(Layoutable.WidthProperty, new Binding("Height") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            clearButton.Click += TextClearMarker_Clicked;
            Place(contentGrid, clearButton, 0, 1);

            Place(panel, new TextBlock { Margin = new Thickness(0), FontWeight = FontWeight.SemiBold, Text = "Сортировка" }, 0, 0);

            // Eight equal rows, one per sort check box. The grid spans rows 1–5 of column 0
            // through rowSpan 5, because Place takes columnSpan before rowSpan.
            var sortGrid = Place(panel, new Grid { RowDefinitions = new RowDefinitions("*,*,*,*,*,*,*,*") }, 1, 0, 1, 5);
            Place(sortGrid, SortCheckBox(nameScope, "format_text_sort_prod", "Продукт"), 0, 0);
            Place(sortGrid, SortCheckBox(nameScope, "format_text_sort_task", "Задание"), 1, 0);
            Place(sortGrid, SortCheckBox(nameScope, "format_text_sort_user", "Пользователь"), 2, 0);
            Place(sortGrid, SortCheckBox(nameScope, "format_text_sort_weight", "Вес"), 3, 0);
            Place(sortGrid, SortCheckBox(nameScope, "format_text_sort_count", "Количество"), 4, 0);
            Place(sortGrid, SortCheckBox(nameScope, "format_text_sort_date", "Дата"), 5, 0);
            Place(sortGrid, SortCheckBox(nameScope, "format_text_sort_qs", "Честный знак"), 6, 0);
            Place(sortGrid, SortCheckBox(nameScope, "format_text_sort_other", "Прочее"), 7, 0);

            // Save and Cancel sit in row 5 (1.2*), under the sign-count and add-button columns.
            Place(panel, ActionButton("Сохранить", Store_Clicked, new Thickness(0)), 5, 4);
            Place(panel, ActionButton("Отменить", Cancel_Clicked, new Thickness(0)), 5, 6);

            return panel;
        }

        /// <summary>
        /// Date/time format panel: a two-column grid with a heading, a preset list, an example
        /// line, help text and two buttons. Every row except the last spans both columns.
        /// </summary>
        private Grid BuildDateTimePanel(INameScope nameScope)
        {
            var panel = Register(nameScope, "format_datatime", new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("*,*,*,1.5*,1.5*")
            });

            Place(panel, new TextBlock
            {
                Margin = new Thickness(10, 5, 0, 5),
                FontWeight = FontWeight.Normal,
                Text = "Выбор формата даты и времени"
            }, 0, 0, 2);

            // Six fixed format presets in the order added, so the first entry is index 0.
            // MinHeight is lowered to 10 so the box can shrink with the window.
            var marker = Register(nameScope, "format_datatime_marker", new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(10, 5, 10, 5),
                Padding = new Thickness(10, 0, 0, 0),
                MinHeight = 10
            });
            marker.Items.Add(new ComboBoxItem { Content = "День-Месяц-Год" });
            marker.Items.Add(new ComboBoxItem { Content = "День-Месяц-Год (2 знака)" });
            marker.Items.Add(new ComboBoxItem { Content = "День-Месяц-Год Час:Минуты" });
            marker.Items.Add(new ComboBoxItem { Content = "День-Месяц-Год Час:Минуты:Секунды" });
            marker.Items.Add(new ComboBoxItem { Content = "День-Месяц" });
            marker.Items.Add(new ComboBoxItem { Content = "Месяц-День" });
            Place(panel, marker, 1, 0, 2);

            Place(panel, new TextBlock
            {
                Margin = new Thickness(10, 5, 0, 5),
                FontWeight = FontWeight.Normal,
                Text = "Пример: До 27-02-25"
            }, 2, 0, 2);
            // Help text that wraps across both columns. It is the only explicit wrap in this
            // panel, although the base TextBlock style already enables wrapping.
            Place(panel, new TextBlock
            {
                Margin = new Thickness(10, 5, 0, 5),
                TextWrapping = TextWrapping.Wrap,
                Text = "Выберите формат даты и времени из списка или введите его вручную. Y-год, M-месяц, D-день, h-час, m-минуты, s-секунды"
            }, 3, 0, 2);

            // The add button of this panel calls the same Store_Clicked handler as the save
            // buttons of the other panels.
            Place(panel, ActionButton("Добавить", Store_Clicked, new Thickness(0, 10, 10, 5)), 4, 0);
            Place(panel, ActionButton("Отменить", Cancel_Clicked, new Thickness(10, 10, 0, 5)), 4, 1);

            return panel;
        }

        /// <summary>
        /// Barcode format panel. Rows 1–7 hold mutually exclusive radio buttons, row 8 holds the
        /// extra code input, row 9 (0.2*) is a spacer, and row 10 holds the buttons.
        /// </summary>
        private Grid BuildEanPanel(INameScope nameScope)
        {
            var panel = Register(nameScope, "format_ean", new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("*,*,*,*,*,*,*,*,*,0.2*,1.5*")
            });

            Place(panel, new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                FontWeight = FontWeight.SemiBold,
                Text = "Выбор формата штрих-кода"
            }, 0, 0, 2);

            // All seven radio buttons share one GroupName through EanRadioButton, so checking one
            // unchecks the rest.
            Place(panel, EanRadioButton(nameScope, "format_ean_246", "Префикс товара (2 знака), PLU товара (4 знака), вес товара в граммах (6 знаков)"), 1, 0, 2);
            Place(panel, EanRadioButton(nameScope, "format_ean_66plu", "PLU товара (6 знаков), вес товара в граммах (6 знаков)"), 2, 0, 2);
            Place(panel, EanRadioButton(nameScope, "format_ean_66prefix", "Префикс товара (6 знаков), вес товара в граммах (6 знаков)"), 3, 0, 2);
            Place(panel, EanRadioButton(nameScope, "format_ean_gtin", "GTIN товара (12 знаков)"), 4, 0, 2);
            Place(panel, EanRadioButton(nameScope, "format_ean_dopgtin", "Дополнительный GTIN товара (12 знаков)"), 5, 0, 2);
            Place(panel, EanRadioButton(nameScope, "format_ean_dopean", "Дополнительный EAN13 задания (12 знаков)"), 6, 0, 2);
            Place(panel, EanRadioButton(nameScope, "format_ean_dopean_weight", "Дополнительный EAN13 задания (6 знаков), вес товара в граммах (6 знаков)"), 7, 0, 2);

            // The label is registered by name, unlike most labels here, so it can be reached
            // through the scope like the input next to it.
            Place(panel, Register(nameScope, "format_ean13p5_text", new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Text = "Дополнительный код:"
            }), 8, 0);
            // With MinimumPrefixLength 0 the box can offer suggestions before anything is typed.
            // Contains matches the typed text anywhere in an item, and text completion fills in
            // the first match.
            Place(panel, Register(nameScope, "format_ean13p5", new AutoCompleteBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(10, 0, 0, 0),
                MinimumPrefixLength = 0,
                FilterMode = AutoCompleteFilterMode.Contains,
                IsTextCompletionEnabled = true
            }), 8, 1, 2);

            Place(panel, ActionButton("Сохранить", Store_Clicked, new Thickness(0, 10, 10, 5)), 10, 0);
            Place(panel, ActionButton("Отменить", Cancel_Clicked, new Thickness(10, 10, 0, 5)), 10, 1);

            return panel;
        }

        /// <summary>
        /// GS1 panel on a 5-column, 15-row grid. Column 0 (and column 1 for "(02)") holds one check
        /// box per application identifier. Column 2 holds the matching input for each row. Columns
        /// 3–4 hold the content list and its buttons.
        /// </summary>
        private Grid BuildGs1Panel(INameScope nameScope)
        {
            var panel = Register(nameScope, "format_gs1", new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
                RowDefinitions = new RowDefinitions("*,1.2*,*,*,*,*,*,*,*,*,*,*,*,*,*")
            });

            // The top selector gets four fixed entries. The handler is attached before the items
            // are added, and QC_Changed runs on each selection change.
            var qc = Register(nameScope, "format_gs1_qc", new ComboBox
            {
                Classes = { "cbsmall" },
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 20, 0)
            });
            qc.SelectionChanged += QC_Changed;
            qc.Items.Add(new ComboBoxItem { Content = "Упрощенный ЧЗ" });
            qc.Items.Add(new ComboBoxItem { Content = "Полный ЧЗ" });
            qc.Items.Add(new ComboBoxItem { Content = "Произвольный ЧЗ" });
            qc.Items.Add(new ComboBoxItem { Content = "Без ЧЗ" });
            Place(panel, qc, 0, 0, 2);

            Place(panel, Register(nameScope, "format_gs1_nocheck", new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0),
                Content = new TextBlock
                {
                    Classes = { "small" },
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Не проверять на соответствие ЧЗ"
                }
            }), 0, 2, 3);

            Place(panel, new TextBlock
            {
                Classes = { "small" },
                Margin = new Thickness(10, 5, 0, 5),
                FontWeight = FontWeight.SemiBold,
                Text = "Формат GS1"
            }, 1, 0, 4);

            // "(01)" and "(02)" share row 2 in columns 0 and 1. Every other identifier check box
            // spans columns 0–1 of its own row.
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_01_checkbox", "(01) GTIN"), 2, 0);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_02_checkbox", "(02) GTIN"), 2, 1);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_10_checkbox", "(10) Номер партии"), 3, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_21_checkbox", "(21) Серийный номер"), 4, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_11_checkbox", "(11) Дата производства"), 5, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_17_checkbox", "(17) Дата реализации"), 6, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_310x_checkbox", "(310х) Вес нетто"), 7, 0, 2);
            // The "(8005)" check box is created disabled. Its text box in row 8 is disabled like
            // all GS1 text boxes, so the whole row starts inactive.
            var checkBox8005 = Place(panel, Gs1CheckBox(nameScope, "format_gs1_8005_checkbox", "(8005) МРЦ"), 8, 0, 2);
            checkBox8005.IsEnabled = false;
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_37_checkbox", "(37) Количество"), 9, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_91_checkbox", "(91) Крипто-код"), 10, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_92_checkbox", "(92) Крипто-код"), 11, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_93_checkbox", "(93) Крипто-код"), 12, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_98_checkbox", "(98) ID коробки"), 13, 0, 2);
            Place(panel, Gs1CheckBox(nameScope, "format_gs1_99_checkbox", "(99) Поле пользователя"), 14, 0, 2);

            // Row 2's input for "(01)" is a ComboBox with no items added here. Its changes go to
            // Format_Gs_01_Changed.
            var gs01 = Register(nameScope, "format_gs1_01", new ComboBox
            {
                Margin = new Thickness(0, 5, 10, 5),
                Classes = { "cbsmall" },
                Padding = new Thickness(0)
            });
            gs01.SelectionChanged += Format_Gs_01_Changed;
            Place(panel, gs01, 2, 2);

            // Rows 3 and 14 have only an unnamed marker button and no text box. Their handlers are
            // fixed at creation.
            Place(panel, MarkerButton(Marker_10_Clicked), 3, 2);
            // The "(21)" text box and its named marker button share cell (4, 2). The button was
            // added later, so it is drawn over the text box when both are visible.
            Place(panel, Gs1TextBox(nameScope, "format_gs1_21_text"), 4, 2);
            Place(panel, Register(nameScope, "format_gs1_21_button", MarkerButton(Marker_21_Clicked)), 4, 2);
            Place(panel, Gs1TextBox(nameScope, "format_gs1_11"), 5, 2);
            Place(panel, Gs1TextBox(nameScope, "format_gs1_17"), 6, 2);

            // Row 7's weight input is a ComboBox rather than a text box. Selection changes go to
            // Format_Gs_31_Changed.
            var gs310x = Register(nameScope, "format_gs1_310x", new ComboBox
            {
                Margin = new Thickness(0, 5, 10, 5),
                Classes = { "cbsmall" },
                Padding = new Thickness(0)
            });
            gs310x.SelectionChanged += Format_Gs_31_Changed;
            Place(panel, gs310x, 7, 2);

            Place(panel, Gs1TextBox(nameScope, "format_gs1_8005"), 8, 2);
            Place(panel, Gs1TextBox(nameScope, "format_gs1_37"), 9, 2);
            Place(panel, Gs1TextBox(nameScope, "format_gs1_91"), 10, 2);
            Place(panel, Gs1TextBox(nameScope, "format_gs1_92"), 11, 2);
            Place(panel, Gs1TextBox(nameScope, "format_gs1_93"), 12, 2);
            Place(panel, Gs1TextBox(nameScope, "format_gs1_98"), 13, 2);
            Place(panel, MarkerButton(Marker_99_Clicked), 14, 2);

            // The content list sits inside a bordered box spanning columns 3–4 and rows 2–10:
            // columnSpan 2, rowSpan 9.
            Place(panel, new Border
            {
                Classes = { "border-black" },
                Margin = new Thickness(10, 5, 10, 5),
                Child = Register(nameScope, "format_gs1_content", new ListBox
                {
                    Margin = new Thickness(5),
                    Classes = { "list-main" }
                })
            }, 2, 3, 2, 9);

            // ActionButton always sets Content to the TextBlock label it creates, so the cast
            // holds. The local FontWeight set on that label takes precedence over the weight from
            // styles.
            var upButton = ActionButton("Вверх", FormatDatamatrixUp_Clicked, new Thickness(10, 5, 10, 5), "small");
            ((TextBlock)upButton.Content!).FontWeight = FontWeight.Normal;
            Place(panel, upButton, 11, 3);

            var downButton = ActionButton("Вниз", FormatDatamatrixDown_Clicked, new Thickness(10, 5, 10, 5), "small");
            ((TextBlock)downButton.Content!).FontWeight = FontWeight.Normal;
            Place(panel, downButton, 11, 4);

            // Save and Cancel each take one column but span rows 13–14, because rowSpan is the
            // last argument.
            Place(panel, ActionButton("Сохранить", Store_Clicked, new Thickness(10, 10, 10, 5), "small"), 13, 3, 1, 2);
            Place(panel, ActionButton("Отменить", Cancel_Clicked, new Thickness(10, 10, 10, 5), "small"), 13, 4, 1, 2);

            return panel;
        }

        /// <summary>
        /// ITF-14 panel: a prefix label and selector in the first row, with buttons below in the
        /// 1.2* row. Both use the "big"/"cbbig" classes for their font-size parameter.
        /// </summary>
        private Grid BuildItf14Panel(INameScope nameScope)
        {
            var panel = Register(nameScope, "format_itf14", new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("*,1.2*")
            });

            Place(panel, new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                Text = "Префикс кода:",
                Classes = { "big" }
            }, 0, 0);

            var prefix = Register(nameScope, "format_itf14_prefix", new ComboBox
            {
                Margin = new Thickness(0, 0, 10, 0),
                Classes = { "cbbig" }
            });
            // Adds the digits 1 through 9 as text, so index 0 is "1" and index 8 is "9". There is
            // no "0" entry.
            for (int digit = 1; digit <= 9; digit++)
                prefix.Items.Add(new ComboBoxItem { Content = digit.ToString() });
            Place(panel, prefix, 0, 1);

            Place(panel, ActionButton("Сохранить", Store_Clicked, new Thickness(10, 10, 10, 5), "big"), 1, 0);
            Place(panel, ActionButton("Отменить", Cancel_Clicked, new Thickness(10, 10, 10, 5), "big"), 1, 1);

            return panel;
        }

        /// <summary>
        /// Builds a new MultiBinding on each call that feeds the window's Width and Height to the
        /// "FontSizeConverter" resource, with the given string as converter parameter. The resource
        /// is looked up when this runs, so it must be reachable from the window while BuildLayout
        /// executes. If the lookup result is not an IMultiValueConverter, the cast gives null.
        /// </summary>
        private MultiBinding FontSizeBinding(string parameter)
        {
            return new MultiBinding
            {
                Converter = this.FindResource("FontSizeConverter") as IMultiValueConverter,
                ConverterParameter = parameter,
                Bindings =
                {
                    new Binding("Width") { Source = this },
                    new Binding("Height") { Source = this }
                }
            };
        }

        /// <summary>
        /// Sets the element's Name and registers it under the same name, then returns the element
        /// so creation, naming and placement can be chained. Registering a name a second time in
        /// one scope is rejected by the NameScope.
        /// </summary>
        private static T Register<T>(INameScope nameScope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Sets the grid coordinates and adds the control to the grid's children, returning it with
        /// its own type so callers keep a typed reference. Spans are only written when above 1, and
        /// columnSpan comes before rowSpan, so a call needing only rowSpan must pass 1 for
        /// columnSpan.
        /// </summary>
        private static T Place<T>(Grid grid, T control, int row, int column, int columnSpan = 1, int rowSpan = 1) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            if (columnSpan > 1) Grid.SetColumnSpan(control, columnSpan);
            if (rowSpan > 1) Grid.SetRowSpan(control, rowSpan);
            grid.Children.Add(control);
            return control;
        }

        /// <summary>
        /// Creates a stretched "b-1" button whose content is a TextBlock carrying any extra
        /// classes, which lets "small" or "big" pick the font-size style. The handler is subscribed
        /// to Click before the button is returned.
        /// </summary>
        private static Button ActionButton(string text, EventHandler<RoutedEventArgs> handler, Thickness margin, params string[] textClasses)
        {
            var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            foreach (string textClass in textClasses)
                label.Classes.Add(textClass);

            var button = new Button
            {
                Classes = { "b-1" },
                Margin = margin,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = label
            };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Creates the stretched "Маркер" button used in the GS1 panel. It is not registered;
        /// callers wrap it in Register when they need a name.
        /// </summary>
        private static Button MarkerButton(EventHandler<RoutedEventArgs> handler)
        {
            var button = new Button
            {
                Margin = new Thickness(0, 5, 10, 5),
                Classes = { "b-1" },
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(5),
                Content = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeight.Normal,
                    Classes = { "small" },
                    Text = "Маркер"
                }
            };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Named check box with a plain text label. It has no event handler, so its state is only
        /// read, not reacted to.
        /// </summary>
        private static CheckBox SortCheckBox(INameScope nameScope, string name, string text)
        {
            return Register(nameScope, name, new CheckBox
            {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = text }
            });
        }

        /// <summary>
        /// Every radio button from here gets GroupName "format_ean_rb", which is what makes the EAN
        /// options exclusive of each other.
        /// </summary>
        private static RadioButton EanRadioButton(INameScope nameScope, string name, string text)
        {
            return Register(nameScope, name, new RadioButton
            {
                GroupName = "format_ean_rb",
                Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = text }
            });
        }

        /// <summary>
        /// Instance method rather than static, because it subscribes the window's CheckBox_Changed
        /// handler, which runs each time the box's checked state changes.
        /// </summary>
        private CheckBox Gs1CheckBox(INameScope nameScope, string name, string text)
        {
            var checkBox = Register(nameScope, name, new CheckBox
            {
                Content = new TextBlock
                {
                    Classes = { "small" },
                    FontWeight = FontWeight.Normal,
                    Text = text
                }
            });
            checkBox.IsCheckedChanged += CheckBox_Changed;
            return checkBox;
        }

        /// <summary>
        /// GS1 value text boxes start disabled and use the "tbsmall" style for light text sized
        /// with the "40" parameter.
        /// </summary>
        private static TextBox Gs1TextBox(INameScope nameScope, string name)
        {
            return Register(nameScope, name, new TextBox
            {
                Margin = new Thickness(0, 5, 10, 5),
                Classes = { "tbsmall" },
                IsEnabled = false
            });
        }
    }
}
