/*
 * Runs a modal dialog that edits a working copy of the shared font list and sends fonts to a
 * selected TSC or Godex label printer. The constructor copies each font from the shared object
 * into gFonts, and FillFonts fills two list boxes whose rows map back to gFonts and printers
 * through font_list_copy and printer_list_copy. Adding, deleting, syncing and choosing a Godex
 * slot change only that copy, until UpdateFont_Clicked stores it through mParent.mSQL and rebuilds
 * the copy from the result. Upload handlers validate fonts, run driver calls on a background task,
 * and after a bulk upload poll the printer's file list until each expected font appears. Closing
 * is intercepted so unsaved changes can be confirmed before the overlay on the parent is hidden.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using System;
using System.Threading.Tasks;
using Common;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Printers;
using static lable_redo_v4.Views.K_MessageBox;
using System.Runtime.CompilerServices;

namespace lable_redo_v4.Views;

public partial class K_InstallFonts : Window
{
	/// <summary>
	/// Owner window: its overlay is shown on open and hidden on a confirmed close, and its mParam
	/// supplies the last printer index and the folders for the file dialogs.
	/// </summary>
	private MainWindow mParent;
	public bool result;
	/// <summary>
	/// Working copies of the shared fonts. Entries marked isDeleted stay in this list so a store
	/// can act on them, but FillFonts hides them.
	/// </summary>
	public List<GFonts> gFonts = new List<GFonts>();
	/// <summary>
	/// All printers from the shared object, including ones marked isDeleted, which FillFonts leaves
	/// out of the list box.
	/// </summary>
	private List<PrinterClass> printers = new List<PrinterClass>();
	/// <summary>
	/// Maps each visible row of installfonts_printers to its index in printers; with printers[1]
	/// deleted, rows 0 and 1 map to indices 0 and 2.
	/// </summary>
	private List<int> printer_list_copy = new List<int>();
	/// <summary>
	/// Maps each visible row of installfonts_fonts_list to its index in gFonts, skipping deleted
	/// fonts the same way.
	/// </summary>
	private List<int> font_list_copy = new List<int>();
	/// <summary>
	/// Shared object whose gfonts is the source of the working copy and is replaced after a
	/// successful store.
	/// </summary>
	private DataBaseClass mShild;
	/// <summary>
	/// File names that must each match some FileName in gFonts, ignoring case, or Window_Loaded
	/// asks for a sync.
	/// </summary>
	public static string[] LIST_SYSTEM_FONTS = { "ARIAL.TTF", "ARIALBD.TTF", "ARIALI.TTF", "ARIALBI.TTF", "ARIALN.TTF", "ARIALNB.TTF", "ARIALNI.TTF", "ARIALNBI.TTF", "ARIALKZ.ttf", "GOST.ttf", "GOSTB.ttf" };
	/// <summary>
	/// Slot letters offered for user fonts; TryGetGodexSlot reads the first character of GodexName
	/// as the slot.
	/// </summary>
	public static string[] GODEX_FLIST = { "M", "N", "O", "P", "Q", "R", "S", "T" };
	/// <summary>
	/// Stays false until CloseWindowReAnswer confirms the close; while false, OnClosing cancels
	/// every close attempt.
	/// </summary>
	private bool GlobalClosingEnable;

	/// <summary>
	/// Fonts are copied with Copy so edits do not touch the shared list before a store. The
	/// selection handler is attached before FillFonts, so selecting the first font there fills the
	/// TSC and Godex name fields.
	/// </summary>
	public K_InstallFonts(MainWindow _parent, DataBaseClass _shild)
	{
		InitializeComponent();
		mParent = _parent;
		mShild = _shild;
		Owner = mParent;
		foreach (GFonts font in _shild.gfonts)
			gFonts.Add(font.Copy());
		printers.AddRange(_shild.printer);
		if (mParent != null)
		{
			mParent.ShowOverlay();
		}

		// Размер = доля от экрана
		var screen = this.Screens.Primary;
		if (screen != null)
		{
			var bounds = screen.Bounds;
			// Sizes the dialog from the primary screen, e.g. 1920x1080 gives 768x720.
			double dialogWidth = bounds.Width / 2.5;
			double dialogHeight = bounds.Height / 1.5;

			this.Width = dialogWidth;
			this.Height = dialogHeight;

			// Centres the dialog on the parent: with the parent at X=100 and 1600 wide, a 768-wide
			// dialog gets X = 100 + (1600 - 768) / 2 = 516.
			this.Position = new Avalonia.PixelPoint(
				(int)(mParent.Position.X + (mParent.Bounds.Width - dialogWidth) / 2),
				(int)(mParent.Position.Y + (mParent.Bounds.Height - dialogHeight) / 2)
			);
		}

		installfonts_fonts_list.SelectionChanged += this.FontList_SelectionChanged;
		// The TSC name is only displayed; for added fonts it is set from the file name in
		// AddFont_Clicked.
		installfonts_fontname_TSC.IsReadOnly = true;

		FillFonts();
		// The required-font check runs once the window has loaded, after the lists are filled.
		this.Loaded += Window_Loaded;
		this.EnableEscapeClose(mParent, false);
	}

	/// <summary>
	/// Checks each required file name against every entry in gFonts, deleted ones included. If any
	/// name is missing, one sync prompt is shown, however many names are absent.
	/// </summary>
	private void Window_Loaded(object? sender, RoutedEventArgs e)
	{
		bool is_file_list_error = false;
		bool is_file_content_error = false;
		foreach (var filename in LIST_SYSTEM_FONTS)
		{
			bool is_exist = false;
			foreach (var font in gFonts)
			{
				if (font.FileName.ToLower() == filename.ToLower())
				{
					is_exist = true;
				}
			}
			if (is_exist == false)
			{
				is_file_list_error = true;
			}
		}
		if (is_file_list_error)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Необходимые шрифты не найдены в рабочей папке. Для устранения проблемы выполните синхронизацию.");
			return;
		}
		if (is_file_content_error)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Файлы шрифтов в рабочей папке и в БД различаются. Для устранения проблемы выполните синхронизацию.");
			return;
		}

	}

	/// <summary>
	/// Picks the label used in error lists: FontName if not blank, otherwise FileName, both
	/// upper-cased invariantly, otherwise a fixed placeholder.
	/// </summary>
	private static string GetFontTitle(GFonts font)
	{
		if (!string.IsNullOrWhiteSpace(font.FontName))
			return font.FontName.ToUpperInvariant();
		if (!string.IsNullOrWhiteSpace(font.FileName))
			return font.FileName.ToUpperInvariant();
		return "НЕИЗВЕСТНЫЙ ШРИФТ";
	}

	/// <summary>
	/// Reads the slot as the first character of the trimmed GodexName, upper-cased, so " m" gives
	/// 'M'. On false, slot is '\0' and callers must not use it.
	/// </summary>
	private static bool TryGetGodexSlot(GFonts? font, out char slot)
	{
		slot = '\0';
		if (font == null || string.IsNullOrWhiteSpace(font.GodexName))
			return false;
		slot = char.ToUpperInvariant(font.GodexName.Trim()[0]);
		return true;
	}

	/// <summary>
	/// Splits fonts into those ready to upload and a message listing rejected ones. Deleted fonts
	/// are skipped silently. Any model needs at least 10 bytes of fontData, TSC also needs TscName,
	/// and Godex needs a slot and a FontName; other models get only the data check. For three fonts
	/// on TSC, one deleted and one without TscName, it returns one font and a one-line message.
	/// </summary>
	private List<GFonts> ValidateFontsForUpload(PrinterModels model, IEnumerable<GFonts> fonts, out string validationMessage)
	{
		List<GFonts> fontsToUpload = new List<GFonts>();
		List<string> invalidFonts = new List<string>();

		foreach (var font in fonts)
		{
			if (font.isDeleted)
				continue;
			if (font.fontData == null || font.fontData.Length < 10)
			{
				invalidFonts.Add(GetFontTitle(font) + " (пустые данные)");
				continue;
			}
			if (model == PrinterModels.TSC)
			{
				if (string.IsNullOrWhiteSpace(font.TscName))
				{
					invalidFonts.Add(GetFontTitle(font) + " (не задано имя TSC)");
					continue;
				}
			}
			else if (model == PrinterModels.GODEX)
			{
				if (!TryGetGodexSlot(font, out _))
				{
					invalidFonts.Add(GetFontTitle(font) + " (не задан индекс Godex)");
					continue;
				}
				if (string.IsNullOrWhiteSpace(font.FontName))
				{
					invalidFonts.Add(GetFontTitle(font) + " (не задано имя шрифта)");
					continue;
				}
			}
			fontsToUpload.Add(font);
		}

		// The message stays empty when nothing was rejected, and callers compare it with "" to
		// tell the cases apart.
		validationMessage = "";
		if (invalidFonts.Count > 0)
		{
			validationMessage = "Некорректно настроены шрифты для загрузки:\r\n" + string.Join("\r\n", invalidFonts);
		}

		// Returns null instead of an empty list, so callers test for null before reading the
		// message.
		return fontsToUpload.Count > 0 ? fontsToUpload : null;
	}

	/// <summary>
	/// Scales the polling count with the upload: 20 plus one per font plus one per started
	/// megabyte, capped at 20 extra. Three fonts totalling 2.5 MB give 20 + 3 + 3 = 26; fonts
	/// without data add nothing to the size.
	/// </summary>
	private int GetVerificationAttempts(List<GFonts> fonts)
	{
		long totalSize = fonts.Where(font => font.fontData != null).Sum(font => (long)font.fontData.Length);
		int attempts = 20 + fonts.Count;
		attempts += (int)Math.Min(20, Math.Ceiling(totalSize / (1024.0 * 1024.0)));
		return Math.Max(20, attempts);
	}

	/// <summary>
	/// Polls the printer's font list until every expected font is present, returning that list. If
	/// the attempts run out it returns the last list fetched, which is null only if the final fetch
	/// returned null. Godex waits 3 s before the first poll and between polls, TSC 1 s between
	/// polls, so 26 TSC attempts wait up to 25 s plus fetch time.
	/// </summary>
	private async Task<List<string>> WaitForPrinterFontListAsync(PrinterDriverIP driver, PrinterModels model, List<GFonts> expectedFonts)
	{
		List<string> lastFiles = null;
		int attempts = GetVerificationAttempts(expectedFonts);
		bool isGodexModel = model == PrinterModels.GODEX;

		if (isGodexModel)
		{
			await Task.Delay(3000);
		}

		for (int attempt = 0; attempt < attempts; attempt++)
		{
			// The driver call runs on the thread pool so the UI thread stays free during the
			// network round trip.
			lastFiles = await Task.Run(() =>
			{
				return model == PrinterModels.TSC
					? driver.getFileListTsc()
					: driver.getFontListGodex();
			});

			if (lastFiles != null && GetMissingUploadedFonts(model, expectedFonts, lastFiles).Count == 0)
				return lastFiles;
			// No delay follows the final attempt, so the result returns at once.
			if (attempt < attempts - 1)
				await Task.Delay(isGodexModel ? 3000 : 1000);
		}

		return lastFiles;
	}

	/// <summary>
	/// Returns the titles of expected fonts not found in printerFiles; an empty list means every
	/// font was confirmed.
	/// </summary>
	private List<string> GetMissingUploadedFonts(PrinterModels model, List<GFonts> expectedFonts, List<string> printerFiles)
	{
		var missingFonts = new List<string>();
		foreach (var font in expectedFonts)
		{
			if (!IsFontPresentOnPrinter(model, font, printerFiles))
				missingFonts.Add(GetFontTitle(font));
		}
		return missingFonts;
	}

	/// <summary>
	/// For TSC, a font counts as present when any entry, upper-cased, contains its TscName, or its
	/// FileName when TscName is blank, as a substring. For Godex, an entry must start with the slot
	/// letter and a colon after trimming and must contain "TTF", so slot M matches "m:font.ttf".
	/// Any other model, or a Godex font without a slot, is reported missing.
	/// </summary>
	private bool IsFontPresentOnPrinter(PrinterModels model, GFonts font, List<string> printerFiles)
	{
		if (model == PrinterModels.TSC)
		{
			string expectedName = (!string.IsNullOrWhiteSpace(font.TscName) ? font.TscName : font.FileName).ToUpperInvariant();
			return printerFiles.Any(file => file.ToUpperInvariant().Contains(expectedName));
		}

		if (model == PrinterModels.GODEX)
		{
			if (!TryGetGodexSlot(font, out char slot))
				return false;

			string slotPrefix = $"{slot}:";
			return printerFiles.Any(file =>
			{
				string normalized = file.Trim().ToUpperInvariant();
				return normalized.StartsWith(slotPrefix, StringComparison.Ordinal) &&
					normalized.Contains("TTF", StringComparison.OrdinalIgnoreCase);
			});
		}

		return false;
	}

	/// <summary>
	/// Lists up to five names; with seven it shows the first five and a count of 2 more. An empty
	/// list gives an empty string.
	/// </summary>
	private static string BuildMissingFontsMessage(List<string> missingFonts)
	{
		if (missingFonts.Count == 0)
			return "";
		if (missingFonts.Count <= 5)
			return string.Join(", ", missingFonts);
		return $"{string.Join(", ", missingFonts.Take(5))} и еще {missingFonts.Count - 5}";
	}
	/// <summary>
	/// Rebuilds both list boxes and their index maps from scratch, so it must follow any change to
	/// gFonts or printers. The first visible font is selected. The printer row whose underlying
	/// index equals mParam.LastPrinterIndexSelected is selected; when no row matches, selectedindex
	/// stays -1 and the list is left with no selection.
	/// </summary>
	private void FillFonts()
	{
		printer_list_copy.Clear();
		font_list_copy.Clear();
		installfonts_fonts_list.Items.Clear();
		installfonts_printers.Items.Clear();
		int selectedindex = -1;
		int list_index = 0;
		// Заполняем шрифты
		if ((gFonts != null) && (gFonts.Count > 0))
		{
			for (int i = 0; i < gFonts.Count; i++)
			{
				var _s = gFonts[i];
				if (_s.isDeleted == false)
				{
					installfonts_fonts_list.Items.Add(_s.FileName.ToUpper());
					this.font_list_copy.Add(i);
					list_index++;
				}
			}
			if (installfonts_fonts_list.Items.Count > 0)
			{
				installfonts_fonts_list.SelectedIndex = 0;
			}
		}
		// Заполняем принтеры
		selectedindex = -1;
		list_index = 0;
		if ((printers != null) && (printers.Count > 0))
		{
			for (int i = 0; i < printers.Count; i++)
			{
				var _s = printers[i];
				if (_s.isDeleted == false)
				{
					installfonts_printers.Items.Add(_s.Name);
					this.printer_list_copy.Add(i);
					if ((mParent.mParam != null) && (i == mParent.mParam.LastPrinterIndexSelected))
					{
						selectedindex = list_index;
					}
					list_index++;
				}
			}
			if (installfonts_printers.Items.Count > 0)
			{
				installfonts_printers.SelectedIndex = (selectedindex < installfonts_printers.Items.Count) ? selectedindex : 0;
			}
		}
	}
	/// <summary>
	/// Shows the selected font's TscName. A system font (isUser == 0) gets its own GodexName as the
	/// only, disabled option. A user font gets every letter in GODEX_FLIST, and its current
	/// GodexName is preselected only when it matches one exactly, case included.
	/// </summary>
	private void FontList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		// A negative index, as with an empty list, leaves the name fields unchanged.
		if (installfonts_fonts_list.SelectedIndex >= 0)
		{
			installfonts_fontname_TSC.Text = gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]].TscName.ToUpper();
			installfonts_fontname_Godex.Clear();
			installfonts_fontname_Godex.Items.Clear();
			if (gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]].isUser == 0)
			{
				installfonts_fontname_Godex.Items.Add(gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]].GodexName.ToUpper());
				installfonts_fontname_Godex.SelectedIndex = 0;
				installfonts_fontname_Godex.IsEnabled = false;
			}
			else
			{
				for (int i = 0; i < GODEX_FLIST.Length; i++)
				{
					installfonts_fontname_Godex.Items.Add(GODEX_FLIST[i]);
					if (gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]].GodexName == GODEX_FLIST[i])
						installfonts_fontname_Godex.SelectedIndex = installfonts_fontname_Godex.Items.Count - 1;
				}
				installfonts_fontname_Godex.IsEnabled = true;
			}
		}
	}
	/// <summary>
	/// Writes the chosen slot letter into the selected font and sets isUpdate, so the close prompt
	/// and the store see the change.
	/// </summary>
	private void GodexFont_SelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (installfonts_fonts_list.SelectedIndex >= 0)
		{
			if (installfonts_fontname_Godex.SelectedItem != null)
			{
				string s = (string)installfonts_fontname_Godex.SelectedItem;
				if (s != "")
				{
					// Only a real change is recorded, so the preselection made by
					// FontList_SelectionChanged does not mark an unchanged font.
					if (gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]].GodexName != s)
					{
						gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]].GodexName = s;
						gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]].isUpdate = true;
					}
				}
			}
		}
	}
	/// <summary>
	/// Adds a user font from a .ttf file, starting the dialog in LastWorkDir when that folder
	/// exists. "C:\f\MyFont.TTF" becomes FileName "myfont.ttf", FontName "MYFONT" and TscName
	/// "MYFONT.TTF". No GodexName is set, so Godex validation rejects the font until a slot is
	/// chosen.
	/// </summary>
	private async void AddFont_Clicked(object? sender, RoutedEventArgs args)
	{
		var dialog = new OpenFileDialog
		{
			Title = "Выберите файл",
			AllowMultiple = false,
		};
		dialog.Directory = ((mParent.mParam != null) && (mParent.mParam.LastWorkDir != "") && (Directory.Exists(mParent.mParam.LastWorkDir))) ?
			mParent.mParam.LastWorkDir : ApplicationPaths.BaseDirectory;
		dialog.Filters.Add(new FileDialogFilter
		{
			Name = "True Type Fonts",
			Extensions = { "ttf" }
		});
		var result = await dialog.ShowAsync(this);
		if (result == null || result.Length == 0)
		{
			return;
		}

		// The duplicate check covers every entry, deleted ones included, and ignores case.
		foreach (var _f in gFonts)
		{
			if (_f.FileName.ToUpper() == Path.GetFileName(result[0]).ToUpper())
			{
				Common.Common_Class.MessageBoxShow(mParent, "Шрифт с таким именем уже есть в списке.");
				return;
			}
		}
		string fname = Path.GetFileName(result[0]).ToLower();
		GFonts newfont = new GFonts();
		// The font is added only after every field, including the file bytes, was read, so a read
		// error leaves gFonts unchanged.
		try
		{
			newfont.FileName = fname;
			newfont.isUser = 1;
			newfont.FontName = Path.GetFileNameWithoutExtension(fname).ToUpper();
			newfont.fontData = File.ReadAllBytes(result[0]);
			newfont.TscName = newfont.FileName.ToUpper();
		}
		catch (Exception ex)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Ошибка: " + ex.Message);
			return;
		}
		gFonts.Add(newfont);
		FillFonts();
		Common.Common_Class.MessageBoxShow(mParent, "Для использования шрифта в текстовом формате печати, загрузите шрифт в принтер", "Добавление шрифта", MessageBoxButtons.Ok, MessageBoxType.Information);
	}
	/// <summary>
	/// Only user fonts can be removed, and only after a Yes answer. The font is marked isDeleted
	/// rather than taken out of gFonts, so a later store can act on it and the close prompt counts
	/// it.
	/// </summary>
	private async void DeleteFont_Clicked(object? sender, RoutedEventArgs args)
	{

		if (installfonts_fonts_list.SelectedIndex < 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Не выбран шрифт");
			return;
		}
		GFonts gf = gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]];
		if (gf.isUser == 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, $"Системный шрифт {gf.FileName.ToUpper()} удалить нельзя.");
			return;
		}
		var result = await Common.Common_Class.MessageBoxShowAsync(mParent, $"Удалить шрифт \"{gf.FileName.ToUpper()}\"?", "Удаление шрифтов", MessageBoxButtons.YesNoCancel, MessageBoxType.Question);
		if (result == MessageBoxResult.Yes)
		{
			gf.isDeleted = true;
			FillFonts();
		}
		ConsoleOut.WriteLine("Удалить шрифт");
	}
	/// <summary>
	/// Replaces the working list with a fresh system set from GFonts.CreateFonts, then appends each
	/// user font whose FontName, ignoring case, is not already in that set. Deleted user fonts are
	/// carried over with their flag. Any slot change made to a system entry in the copy is lost,
	/// because those entries come from CreateFonts.
	/// </summary>
	private async void SyncFont_Clicked(object? sender, RoutedEventArgs args)
	{
		var result = await Common.Common_Class.MessageBoxShowAsync(mParent, $"Будет произведено обновление системных шрифтов. Вы уверены?", "Удаление шрифтов", MessageBoxButtons.YesNo, MessageBoxType.Question);
		if (result != MessageBoxResult.Yes)
			return;
		List<GFonts> tmp = new List<GFonts>();
		GFonts.CreateFonts(ref tmp);
		foreach (var f in gFonts)
		{
			if (f.isUser > 0)
			{
				// Проверяем, нет ли шрифта с таким именем
				bool is_finded = false;
				foreach (var f2 in tmp)
				{
					if (f.FontName.ToUpper() == f2.FontName.ToUpper())
					{
						is_finded = true;
					}
				}
				if (is_finded == false)
					tmp.Add(f);
			}
		}
		gFonts = tmp;
		FillFonts();
		Common.Common_Class.MessageBoxShow(mParent, "Системные шрифты обновлены.", "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Information);
		ConsoleOut.WriteLine("Синхронизировать шрифты");
	}

	/// <summary>
	/// Stores the working list through mParent.mSQL. A non-null result becomes the shared list,
	/// LoadFonts runs on it, and the working copy is rebuilt from copies of it. When mSQL is null,
	/// only the log line runs.
	/// </summary>
	private void UpdateFont_Clicked(object? sender, RoutedEventArgs args)
	{
		if (mParent.mSQL != null)
		{
			var result = mParent.mSQL.StoreFonts(gFonts);
			if (result == null)
			{
				Common.Common_Class.MessageBoxShow(mParent, "Ошибка обновления шрифтов.");
			}
			else
			{
				mShild.gfonts = result;
				Common.GFonts.LoadFonts(ref mShild.gfonts);
				gFonts.Clear();
				foreach (var font in mShild.gfonts)
					gFonts.Add(font.Copy());
			}
			FillFonts();
			Common.Common_Class.MessageBoxShow(mParent, $"Успешно сохранено {mShild.gfonts!.Count} шрифтов", "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Success);
		}
		ConsoleOut.WriteLine("Обновить шрифты в БД");
	}

	/// <summary>
	/// Writes the selected font's upload data to a file instead of sending it. TSC uses TscName;
	/// every other model goes through the Godex branch with the slot letter and FontName.
	/// </summary>
	private async void CreateLoadFile_Clicked(object? sender, RoutedEventArgs args)
	{
		ConsoleOut.WriteLine("Создать файл загрузки шрифта");
		if (installfonts_printers.SelectedIndex < 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Не выбран принтер");
			return;
		}
		PrinterModels pm = printers[printer_list_copy[installfonts_printers.SelectedIndex]].GetPrinterModel();

		if (installfonts_fonts_list.SelectedIndex < 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Не выбран шрифт");
			return;
		}
		GFonts gf = gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]];
		// Validation is given a one-element array, so a non-null result holds exactly that font.
		var validFonts = ValidateFontsForUpload(pm, new[] { gf }, out var validationMessage);
		if (validFonts == null)
		{
			Common.Common_Class.MessageBoxShow(mParent, validationMessage != "" ? validationMessage : "Ошибка данных файла шрифта");
			return;
		}
		gf = validFonts[0];
		if (gf.fontData == null || gf.fontData.Length < 10)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Ошибка данных файла шрифта");
			return;
		}
		// Returns null when the save dialog is cancelled, which ends the handler silently.
		var result = await AskLoadFilePath(mParent, pm);
		if (result == null)
		{
			return;
		}
		if (pm == PrinterModels.TSC)
		{
			if (PrinterDriverIP.TscDownloadbmp(gf.fontData, gf.TscName, result))
			{
				Common.Common_Class.MessageBoxShow(mParent, "Файл печати создан.", "Создание файла печати", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);

			}
			else
				Common.Common_Class.MessageBoxShow(mParent, "Ошибка создания файла");

		}
		else
		{
			if (!TryGetGodexSlot(gf, out char godexSlot))
			{
				Common.Common_Class.MessageBoxShow(mParent, "Для шрифта " + GetFontTitle(gf) + " не задан индекс Godex");
				return;
			}
			if (PrinterDriverIP.GodexDownloadFont(gf.fontData, godexSlot, gf.FontName, result))
			{
				Common.Common_Class.MessageBoxShow(mParent, "Файл печати создан.", "Создание файла печати", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);

			}
			else
				Common.Common_Class.MessageBoxShow(mParent, "Ошибка создания файла");
		}
		return;
	}

	/// <summary>
	/// Asks where to write a load file for a printer of the given model: *.tsc for TSC, *.gdx for
	/// any other. Remembers the folder; null when cancelled.
	/// </summary>
	internal static async Task<string?> AskLoadFilePath(MainWindow mParent, PrinterModels pm)
	{
		var dialog = new SaveFileDialog
		{
			Title = "Выберите файл",
		};
		// The dialog starts in LastWorkDir when it exists, but the chosen folder is remembered in
		// LastStorePrintFileDirectory.
		dialog.Directory = ((mParent.mParam != null) && (mParent.mParam.LastWorkDir != "") && (Directory.Exists(mParent.mParam.LastWorkDir))) ?
			mParent.mParam.LastWorkDir : ApplicationPaths.BaseDirectory;
		if (pm == PrinterModels.TSC)
			dialog.Filters.Add(new FileDialogFilter
			{
				Name = "TSC files",
				Extensions = { "tsc" }
			});
		else
			dialog.Filters.Add(new FileDialogFilter
			{
				Name = "Godex files",
				Extensions = { "gdx" }
			});
		dialog.Filters.Add(new FileDialogFilter
		{
			Name = "All files",
			Extensions = { "*" }
		});
		var result = await dialog.ShowAsync(mParent);
		if (result == null || result.Length <= 0)
		{
			return null;
		}
		// The folder is written back only when it differs from the stored one.
		if ((mParent.mParam.LastStorePrintFileDirectory != Path.GetDirectoryName(result)))
		{
			mParent.mParam.LastStorePrintFileDirectory = Path.GetDirectoryName(result);
		}
		return result;
	}

	/// <summary>
	/// Disables the printer buttons for the whole upload; the finally block re-enables them even
	/// after an early return or exception.
	/// </summary>
	private async void LoadFontIntoPrinter_Clicked(object? sender, RoutedEventArgs args)
	{
		BlockButtons(false);
		try
		{
			await LoadFontIntoPrinterAsync();
		}
		finally
		{
			BlockButtons(true);
		}
	}

	/// <summary>
	/// Sends only the selected font and, unlike LoadFontsAsync, reports the driver's result without
	/// reading the printer's file list back. Each call builds a new driver from the selected
	/// printer. Exceptions thrown inside Task.Run surface at the await and reach the catch below.
	/// </summary>
	private async Task LoadFontIntoPrinterAsync()
	{
		ConsoleOut.WriteLine("Загрузить шрифты в принтер");
		if (installfonts_printers.SelectedIndex < 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Не выбран принтер");
			return;
		}
		PrinterModels pm = printers[printer_list_copy[installfonts_printers.SelectedIndex]].GetPrinterModel();

		if (installfonts_fonts_list.SelectedIndex < 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Не выбран шрифт");
			return;
		}
		// The printer and font are read from the current selections through the index maps, before
		// the wait cursor is shown.
		GFonts gf = gFonts[font_list_copy[installfonts_fonts_list.SelectedIndex]];
		var validFonts = ValidateFontsForUpload(pm, new[] { gf }, out var validationMessage);
		if (validFonts == null)
		{
			Common.Common_Class.MessageBoxShow(mParent, validationMessage != "" ? validationMessage : "Ошибка данных файла шрифта");
			return;
		}
		gf = validFonts[0];
		if (gf.fontData == null || gf.fontData.Length < 10)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Ошибка данных файла шрифта");
			return;
		}
		using (this.SetWaitCursor())
		{
			await Task.Delay(10); // Ожидание курсора
			try
			{
				bool result = false;
				if (pm == PrinterModels.TSC)
				{
					PrinterDriverIP mTsc = new PrinterDriverIP(printers[printer_list_copy[installfonts_printers.SelectedIndex]]);
					// Загружаем шрифт в TSC
					result = await Task.Run(() =>
					{
						return mTsc.TscDownloadBmp(gf.fontData, gf.TscName);
					});
				}
				else if (pm == PrinterModels.GODEX)
				{
					PrinterDriverIP mTsc = new PrinterDriverIP(printers[printer_list_copy[installfonts_printers.SelectedIndex]]);
					// Загружаем шрифт в GODEX
					if (!TryGetGodexSlot(gf, out char godexSlot))
					{
						Common.Common_Class.MessageBoxShow(mParent, "Для шрифта " + GetFontTitle(gf) + " не задан индекс Godex");
						return;
					}
					result = await Task.Run(() =>
					{
						return mTsc.GodexDownloadFont(gf.fontData, godexSlot, gf.FontName, true);
					});
				}
				else
				{
					Common.Common_Class.MessageBoxShow(mParent, "Неизвестный принтер.");
					return;
				}
				if (result)
				{
					Common.Common_Class.MessageBoxShow(mParent, $"Загрузка шрифта завершена", "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Success);
				}
				else
				{
					Common.Common_Class.MessageBoxShow(mParent, $"Не удалось загрузить шрифт!", "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Error);
				}

			}
			catch (Exception ex)
			{
				Common.Common_Class.MessageBoxShow(mParent, "Ошибка при загрузке шрифта: " + ex.Message, "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Error);
			}
		}

	}
	private async void LoadAllFonts_Clicked(object? sender, RoutedEventArgs args)
	{
		BlockButtons(false);
		try
		{
			await LoadFontsAsync();
		}
		finally
		{
			BlockButtons(true);
		}
	}

	/// <summary>
	/// Uploads every valid font to the selected printer in one driver call, then confirms by
	/// polling the printer's file list.
	/// </summary>
	private async Task LoadFontsAsync()
	{
		ConsoleOut.WriteLine("Загрузить шрифты в принтер");
		if (installfonts_printers.SelectedIndex < 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Не выбран принтер");
			return;
		}
		PrinterModels pm = printers[printer_list_copy[installfonts_printers.SelectedIndex]].GetPrinterModel();
		using (this.SetWaitCursor())
		{
			await Task.Delay(10); // Ожидание курсора
			try
			{
				// Validation covers the whole working list, including fonts never uploaded before.
				List<GFonts> fontsToUpload = ValidateFontsForUpload(pm, gFonts, out var validationMessage);
				if (fontsToUpload == null)
				{
					Common.Common_Class.MessageBoxShow(mParent, validationMessage != "" ? validationMessage : "Нет шрифтов для загрузки");
					return;
				}
				// Any rejected font stops the whole upload, even when other fonts are valid.
				if (validationMessage != "")
				{
					Common.Common_Class.MessageBoxShow(mParent, validationMessage);
					return;
				}
				if (pm == PrinterModels.TSC)
				{
					PrinterDriverIP mTsc = new PrinterDriverIP(printers[printer_list_copy[installfonts_printers.SelectedIndex]]);
					// Загружаем шрифты в TSC
					bool loadResult = await Task.Run(() =>
					{
						return mTsc.TscDownloadTTF(fontsToUpload);
					});
					if (!loadResult)
					{
						// A failed bulk send is thrown so the catch below shows its text as the
						// only message.
						throw new Exception("Ошибка подключения к принтеру");
					}

					// A null list means the last poll returned nothing, which gets a separate
					// message asking the user to check the printer.
					List<string> fileList = await WaitForPrinterFontListAsync(mTsc, pm, fontsToUpload);
					if (fileList != null)
					{
						var missingFonts = GetMissingUploadedFonts(pm, fontsToUpload, fileList);
						if (missingFonts.Count == 0)
						{
							// The success count is the number of fonts sent, all of them confirmed
							// present.
							Common.Common_Class.MessageBoxShow(mParent, $"Успешно загружено {fontsToUpload.Count} шрифтов", "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Success);
						}
						else
						{
							Common.Common_Class.MessageBoxShow(mParent, "Не удалось подтвердить загрузку шрифтов: " + BuildMissingFontsMessage(missingFonts) + ".", "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Error);
						}
					}
					else
					{
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка загрузки шрифтов. Необходимо проверить, все ли шрифты загружены.");
					}
				}
				else if (pm == PrinterModels.GODEX)
				{
					PrinterDriverIP mTsc = new PrinterDriverIP(printers[printer_list_copy[installfonts_printers.SelectedIndex]]);
					// Загружаем шрифты в GODEX
					bool loadResult = await Task.Run(() =>
					{
						return mTsc.GodexDownloadTTF(fontsToUpload);
					});
					if (!loadResult)
					{ 
						throw new Exception("Ошибка подключения к принтеру");
					}

					List<string> fileList = await WaitForPrinterFontListAsync(mTsc, pm, fontsToUpload);
					if (fileList != null)
					{
						var missingFonts = GetMissingUploadedFonts(pm, fontsToUpload, fileList);
						if (missingFonts.Count == 0)
						{
							Common.Common_Class.MessageBoxShow(mParent, $"Успешно загружено {fontsToUpload.Count} шрифтов", "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Success);
						}
						else
						{
							Common.Common_Class.MessageBoxShow(mParent, "Не удалось подтвердить загрузку шрифтов: " + BuildMissingFontsMessage(missingFonts) + ".", "Запись шрифта", MessageBoxButtons.Ok, MessageBoxType.Error);
						}
					}
					else
					{
						Common.Common_Class.MessageBoxShow(mParent, "Ошибка загрузки шрифтов. Необходимо проверить, все ли шрифты загружены.");
					}
				}
				else
				{
					Common.Common_Class.MessageBoxShow(mParent, "Команда не поддерживается");
				}
			}
			catch (Exception E)
			{
				Common.Common_Class.MessageBoxShow(mParent, E.Message);
			}
		}
		ConsoleOut.WriteLine("Загрузить все шрифты");
	}

	/// <summary>
	/// Keeps the printer buttons disabled while the list is being read.
	/// </summary>
	private async void ShowFontList_Clicked(object? sender, RoutedEventArgs args)
	{
		BlockButtons(false);
		try
		{
			await ShowFontListAsync();
		}
		finally
		{
			BlockButtons(true);
		}
	}

	/// <summary>
	/// Reads the printer's file list and shows the entries containing ".ttf", ignoring case,
	/// numbered from 1. Entries ["A.TTF", "LOGO.BMP"] give the single line "1: A.TTF" and a total
	/// of 1.
	/// </summary>
	private async Task ShowFontListAsync()
	{
		ConsoleOut.WriteLine("Посмотреть загруженные шрифты");
		if (installfonts_printers.SelectedIndex < 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Не выбран принтер");
			return;
		}
		PrinterModels pm = printers[printer_list_copy[installfonts_printers.SelectedIndex]].GetPrinterModel();
		using (this.SetWaitCursor())
		{
			await Task.Delay(10); // Ожидание курсора
			try
			{
				// Получаем список файлов шрифтов
				List<string> fileList = null; 
				if (pm == PrinterModels.TSC)
				{
					PrinterDriverIP mTsc = new PrinterDriverIP(printers[printer_list_copy[installfonts_printers.SelectedIndex]]);
					fileList = await Task.Run(() =>
					{
						return mTsc.getFileListTsc();
					});
				}
				else if (pm == PrinterModels.GODEX)
				{
					PrinterDriverIP mTsc = new PrinterDriverIP(printers[printer_list_copy[installfonts_printers.SelectedIndex]]);
					fileList = await Task.Run(() =>
					{
						return mTsc.getFontListGodex();
					});
				}
				else
				{
					Common.Common_Class.MessageBoxShow(mParent, "Команда не поддерживается");
					return;
				}


				// A null list from the driver gets a separate message.
				if (fileList != null)
				{
					// Фильтруем список шрифтов, оставляя только те, которые содержат ".ttf"
					var ttfFiles = fileList.Where(str => str.ToLower().Contains(".ttf")).ToList();

					// Формируем сообщение для отображения
					string message = "Загруженные файлы\r\n";
					if (ttfFiles.Count == 0)
					{
						message += "Шрифты не найдены\r\n";
					}
					else
					{
						for (int i = 0; i < ttfFiles.Count; i++)
						{
							message += $"{i + 1}: {ttfFiles[i]}\r\n";
						}
					}
					message += $"\r\nВсего найдено шрифтов: {ttfFiles.Count}";

					// Выводим сообщение с помощью MessageBox
					Common.Common_Class.MessageBoxShow(mParent, message, "Список шрифтов", MessageBoxButtons.Ok, MessageBoxType.Information);
				}
				else
				{
					Common.Common_Class.MessageBoxShow(mParent, "Нет данных шрифтов");
				}
			}
			catch (Exception ex)
			{
				Common.Common_Class.MessageBoxShow(mParent, "Ошибка при получении списка шрифтов: " + ex.Message, "Список шрифтов", MessageBoxButtons.Ok, MessageBoxType.Error);
			}
		}
	}
	/// <summary>
	/// Asks for confirmation before disabling the buttons, so a No answer leaves them untouched.
	/// </summary>
	private async void DeleteFontsFromPrinter_Clicked(object? sender, RoutedEventArgs args)
	{
		ConsoleOut.WriteLine("Удалить шрифты из принтера");
		if (installfonts_printers.SelectedIndex < 0)
		{
			Common.Common_Class.MessageBoxShow(mParent, "Не выбран принтер");
			return;
		}
		var result = await Common.Common_Class.MessageBoxShowAsync(mParent, $"Удаление всех шрифтов из принтера. Вы уверены?", "Удаление шрифтов", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question);
		if (result != K_MessageBox.MessageBoxResult.Yes)
		{
			return;
		}
		BlockButtons(false);
		try
		{
			await DeleteFontsFromPrinterAsync();
		}
		finally
		{
			BlockButtons(true);
		}
	}

	/// <summary>
	/// Relies on the caller having checked that a printer is selected, since it indexes the maps
	/// directly. Both drivers are called with an empty string argument.
	/// </summary>
	private async Task DeleteFontsFromPrinterAsync()
	{

		PrinterModels pm = printers[printer_list_copy[installfonts_printers.SelectedIndex]].GetPrinterModel();
		using (this.SetWaitCursor())
		{
			await Task.Delay(10); // Ожидание курсора
			try
			{
				if (pm == PrinterModels.TSC)
				{
					PrinterDriverIP mTsc = new PrinterDriverIP(printers[printer_list_copy[installfonts_printers.SelectedIndex]]);
					// Удаляем шрифты в TSC
					if (await Task.Run(() =>
					{
						return mTsc.deleteTtfTsc("");
					}))
					{
						Common.Common_Class.MessageBoxShow(mParent, $"Шрифты удалены", "Удаление шрифтов", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
					}
					else
						Common.Common_Class.MessageBoxShow(mParent, $"Ошибка удаления шрифтов", "Удаление шрифтов", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
				}
				else if (pm == PrinterModels.GODEX)
				{
					PrinterDriverIP mTsc = new PrinterDriverIP(printers[printer_list_copy[installfonts_printers.SelectedIndex]]);
					// Удаляем шрифты в GODEX
					if (await Task.Run(() =>
					{
						return mTsc.deleteTtfGodex("");
					}))
					{
						Common.Common_Class.MessageBoxShow(mParent, $"Шрифты удалены", "Удаление шрифтов", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
					}
					else
						Common.Common_Class.MessageBoxShow(mParent, $"Ошибка удаления шрифтов", "Удаление шрифтов", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
				}
				else
				{
					Common.Common_Class.MessageBoxShow(mParent, $"Команда не поддерживается", "Удаление шрифтов", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
				}
			}
			catch (Exception ex)
			{
				Common.Common_Class.MessageBoxShow(mParent, "Ошибка при удалении шрифтов: " + ex.Message, "Удаление шрифтов", MessageBoxButtons.Ok, MessageBoxType.Error);
			}
		}
	}

	/// <summary>
	/// Despite its name, false disables the five printer buttons and true enables them again.
	/// </summary>
	private void BlockButtons(bool IsBlock)
	{
		this.printer_btn_create.IsEnabled = IsBlock;
		this.printer_btn_delete.IsEnabled = IsBlock;
		this.printer_btn_list.IsEnabled = IsBlock;
		this.printer_btn_load.IsEnabled = IsBlock;
		this.printer_btn_loadall.IsEnabled = IsBlock;
	}

	private void CloseWindow_Clicked(object? sender, RoutedEventArgs args)
	{
		ConsoleOut.WriteLine("Закрыть окно");
		this.Close();
	}

	/// <summary>
	/// While GlobalClosingEnable is false, every close is cancelled and passed to
	/// CloseWindowReAnswer, which sets the flag and calls Close again so the second attempt goes
	/// through.
	/// </summary>
	protected override void OnClosing(WindowClosingEventArgs e)
	{
		if (!GlobalClosingEnable)
		{
			e.Cancel = true;
			CloseWindowReAnswer();
		}
	}

	/// <summary>
	/// Treats a font as unsaved when its id is 0, it is marked deleted, or it has isUpdate set. A
	/// No answer keeps the window open; otherwise the parent overlay is hidden before the close is
	/// allowed.
	/// </summary>
	private async void CloseWindowReAnswer()
	{
		// Проверка, есть ли в списке не сохраненные шрифты
		bool is_changed = false;
		foreach (var font in gFonts)
		{
			if (font.id == 0 || font.isDeleted || font.isUpdate)
			{
				is_changed = true;
			}
		}
		if (is_changed)
		{
			var result1 = await Common.Common_Class.MessageBoxShowAsync(mParent, "У Вас остались несохраненные изменения. Все равно выйти?", "Изменения не сохранены", MessageBoxButtons.YesNo, MessageBoxType.Question);
			if (result1 != MessageBoxResult.Yes)
				return;

		}
		if (mParent != null)
		{
			mParent.HideOverlay();
		}
		// The flag must be set before Close, or OnClosing would cancel the close again.
		GlobalClosingEnable = true;
		this.Close();
	}
	public class Printer_List_Class
	{
		private int indexlist = 0;
		private int indexBase = 0;
		public Printer_List_Class(int _l, int _b)
		{
			indexlist = _l;
			indexBase = _b;
		}
	}
}
