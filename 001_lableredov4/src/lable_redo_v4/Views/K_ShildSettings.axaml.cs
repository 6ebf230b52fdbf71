/*
 * A dialog that edits a label's name, width, height and gap on a working copy, checks the input
 * and saves it to the database through mSql. Fill_Fields shows the copy when the dialog opens.
 * Store_Clicked then rejects empty fields and names used by another label, and Store_ParamShild
 * parses the text boxes into the copy. SaveParametersToDatabaseAsync sends the original and the
 * copy to UpdateShildParameters. If that reports a conflict, the user can overwrite, reload the
 * database values, or see the label removed if it was deleted elsewhere. The original object takes
 * the copy's values only after a successful save.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using System.Threading.Tasks;
using Common;
using static lable_redo_v4.Views.K_MessageBox;

namespace lable_redo_v4.Views;

public partial class K_ShildSettings : Window
{
    /// <summary>
    /// The object the caller passed in; it changes only after a successful save or after reloading
    /// values from the database.
    /// </summary>
    private ShildClass mShildClass;
    /// <summary>
    /// Working copy made with Copy(false); every edit goes here first, and it is sent together with
    /// the original to UpdateShildParameters.
    /// </summary>
    private ShildClass ShildCopy;
    private MainWindow mParent;
    /// <summary>
    /// Holds the shild list used for the duplicate-name check and the shild and fields lists
    /// cleaned up when the label was deleted elsewhere.
    /// </summary>
    private DataBaseClass? mShild;
    /// <summary>
    /// When null, no database is used and saving succeeds in memory only.
    /// </summary>
    private sql_lr4.SQL_Data? mSql;

    /// <summary>
    /// Read by the caller after the dialog closes: true after a save, a reload from the database or
    /// a detected deletion, false on cancel.
    /// </summary>
    public bool result = false;
    
    public K_ShildSettings(MainWindow _parent, ShildClass _shildClass, DataBaseClass? _shild, sql_lr4.SQL_Data? _sql)
    {
        mParent = _parent;
        mShildClass = _shildClass;
        mShild = _shild;
        mSql = _sql;
        // The copy must exist before Fill_Fields runs, because the text boxes are filled from it.
        ShildCopy = _shildClass.Copy(false);
        InitializeComponent();
        /////////////////////////////////////////////////////
        //  Позиционируем и устанавливаем размер окна
        Owner = mParent;
        var _primaryScreen = Screens.Primary;
        if( _primaryScreen is not null )
        {
            var _myFullWidth = _primaryScreen.Bounds.Width;
            var _myFullHeight = _primaryScreen.Bounds.Height;
            // The window gets a third of the screen's width and 1/3.2 of its height, e.g.
            // 1920x1080 gives 640x337.5. It is centred on the parent: a parent at X=100 that is
            // 1200 wide puts it at 100+(1200-640)/2 = 380.
            var _myWidth = _myFullWidth / 3;
            var _myHeight = _myFullHeight / 3.2;
            Width = _myWidth;
            Height = _myHeight;
            Position = new PixelPoint( 
                (int)(mParent.Position.X + (mParent.Bounds.Width - _myWidth)/2), 
                (int)(mParent.Position.Y + (mParent.Bounds.Height - _myHeight)/2) );
        }
        // Must run after InitializeComponent, since the text boxes exist only from then on.
        Fill_Fields();
        this.EnableEscapeClose(mParent);
    }

    // ---------------------------------------------------------------------
    //      Сохраняем параметры продукции и отображаем измененные параметры на экране
    private async void Store_Clicked(Object? sender, RoutedEventArgs args)
    {
        // Quick check for empty boxes only; a name of spaces passes here and is rejected later in
        // Store_ShildParam.
        if( shild_name.Text == "" || shild_width.Text == "" || shild_height.Text == "" || shild_gap.Text == "")
        {
            Common_Class.MessageBoxShow(mParent, "Есть пустые поля");
            return;
        }
        // Skips the label's own id, so keeping the current name is allowed; the match is exact and
        // case-sensitive.
        for (int i = 0; i < mShild.shild.Count; i++)
        {
            if (mShild.shild[i].id != mShildClass.id)
            {
                if (mShild.shild[i].shildName == shild_name.Text)
                {
                    Common_Class.MessageBoxShow(mParent, "Этикетка с таким имененм уже существует");
                    return;
                }
            }
        }

        // Writes the parsed values into ShildCopy only and returns an empty string on success or
        // the first error message.
        var error = Store_ShildParam();
        if (error == "")
        {
            var saveResult = await SaveParametersToDatabaseAsync();
            if (saveResult.Conflicts.Count > 0)
            {
                // Only the first reported conflict decides what happens.
                var conflict = saveResult.Conflicts[0];
                if (conflict.IsDeleted)
                {
                    // The label no longer exists in the database, so it and its fields are dropped
                    // from the local lists and the dialog closes with result true so the caller
                    // can refresh.
                    var deletedShildId = conflict.RecordDbId;
                    mShild?.shild?.RemoveAll(item => item.id == deletedShildId);
                    mShild?.fields?.RemoveAll(field => field.ShildID == deletedShildId);
                    Common_Class.MessageBoxShow(
                        mParent,
                        "Этикетка была удалена в другом экземпляре программы.",
                        "Конфликт сохранения этикетки",
                        MessageBoxButtons.Ok,
                        MessageBoxType.Information);
                    result = true;
                    Close();
                    return;
                }

                // Turns database field names into readable Russian names for the message; unknown
                // names are shown unchanged.
                var changedFields = string.Join(", ", conflict.Fields.Select(field => field switch
                {
                    "ShildName" => "название",
                    "SizeXmm" => "ширина",
                    "SizeYmm" => "длина",
                    "Gap" => "зазор",
                    _ => field
                }));
                var answer = await Common_Class.MessageBoxShowAsync(
                    mParent,
                    $"Параметры этикетки были изменены в другом экземпляре программы: {changedFields}.{Environment.NewLine}{Environment.NewLine}Перезаписать только измененные в этом окне параметры?",
                    "Конфликт сохранения этикетки",
                    MessageBoxButtons.YesNo,
                    MessageBoxType.Question,
                    isCloseOverlay: false);
                // Any answer other than Yes discards the edits and loads the current database
                // values into the original object instead.
                if (answer != MessageBoxResult.Yes)
                {
                    if (!await ApplyDatabaseParametersAsync(conflict.RecordDbId))
                    {
                        Common_Class.MessageBoxShow(
                            mParent,
                            "Не удалось загрузить актуальные параметры этикетки из БД.",
                            "Конфликт сохранения этикетки",
                            MessageBoxButtons.Ok,
                            MessageBoxType.Error);
                        return;
                    }
                    Common_Class.MessageBoxShow(
                        mParent,
                        "Сохранение отменено. В этикетку подставлены актуальные значения из БД.",
                        "Конфликт сохранения этикетки",
                        MessageBoxButtons.Ok,
                        MessageBoxType.Information);
                    result = true;
                    Close();
                    return;
                }
                // On Yes the save is repeated with overwriteChanged set; a null mSql gives a
                // failed result. Any conflict in this second result is not examined; only Success
                // is checked below.
                saveResult = await Task.Run(() => mSql?.UpdateShildParameters(mShildClass, ShildCopy, overwriteChanged: true)
                    ?? DatabaseSaveResult.Fail("Подключение к БД недоступно."));
            }
            
            if (!saveResult.Success)
            {
                // Falls back to a generic message when the result carries no error text.
                Common_Class.MessageBoxShow(
                    mParent,
                    string.IsNullOrWhiteSpace(saveResult.ErrorMessage)
                        ? "Не удалось сохранить параметры этикетки в БД."
                        : saveResult.ErrorMessage,
                    "Сохранение этикетки",
                    MessageBoxButtons.Ok,
                    MessageBoxType.Error);
                return;
            }
            
            // Copies the saved values back into the original, so cancelling or a failed save
            // leaves the original unchanged.
            mShildClass.Fill(ShildCopy);
            result = true;
            Close();
        }
        else
        {
            Common_Class.MessageBoxShow(mParent, error);
        }        
    }
    // ---------------------------------------------------------------------
    //      Закрываем окно.
    private void Cancel_Clicked(Object? sender, RoutedEventArgs args)
    {
        // The original object was never touched, so closing is all cancel needs to do.
        result = false;
        Close();
    }

    // ---------------------------------------------------------------------
    //      Заполняем поля в окне значениями полей продукта
    private void Fill_Fields()
    {
        shild_name.Text = ShildCopy.shildName;
        shild_width.Text = ShildCopy.shildWidth.ToString();
        shild_height.Text = ShildCopy.shildHeight.ToString();
        shild_gap.Text = ShildCopy.shildGap.ToString();
    }
    
    // ---------------------------------------------------------------------
    //      Приассоединем изменения параметров продукта
    private string Store_ShildParam()
    {
        // Fields are checked in order and the first failure returns at once, but fields checked
        // before it have already been written to the copy. The name is stored untrimmed.
        if (shild_name != null && shild_name.Text != null)
        {
            if (shild_name.Text.Trim() != "")
            {
                ShildCopy.shildName = shild_name.Text;
            }
            else
            {
                return "Наименование этикетки не может быть пустым!";
            }
        }

        if (shild_width != null && shild_width.Text != null)
        {
            // The text is parsed as an int using the current culture, so "50" gives 50 while "5.0"
            // or "50mm" fail.
            if (int.TryParse(shild_width.Text, out int value))
            {
                ShildCopy.shildWidth = value;
            }
            else
            {
                return "Ширина может содержать только цифры!";
            }
        }

        if (shild_height != null && shild_height.Text != null)
        {
            if (int.TryParse(shild_height.Text, out int value))
            {
                ShildCopy.shildHeight = value;
            }
            else
            {
                return "Высота может содержать только цифры!";
            }
        }

        if (shild_gap != null && shild_gap.Text != null)
        {
            if (int.TryParse(shild_gap.Text, out int value))
            {
                ShildCopy.shildGap = value;
            }
            else
            {
                return "Зазор может содержать только цифры!";
            }
        }

        return "";
    }

    // ---------------------------------------------------------------------
    //      Сохраняем оновные параметры маркировки в БД
    //      Если БД недоступна, изменения остаются только в памяти программы.
    private async Task<DatabaseSaveResult> SaveParametersToDatabaseAsync()
    {
        if (mSql == null)
        {
            // With no database, saving counts as a success and the edits stay in memory only.
            return new DatabaseSaveResult { Success = true };
        }

        // Runs the database update on the thread pool so the UI thread is not blocked while
        // waiting.
        return await Task.Run(() => mSql.UpdateShildParameters(mShildClass, ShildCopy));
    }

    // ---------------------------------------------------------------------
    //      Подтягиваем текущие параметры маркировки из БД после конфликта.
    private async Task<bool> ApplyDatabaseParametersAsync(long shildId)
    {
        if (mSql == null)
        {
            return false;
        }

        // Reloads the stored record on a background thread; a null result counts as a failure.
        var databaseShild = await Task.Run(() => mSql.ReloadShildParameters(shildId));
        if (databaseShild == null)
        {
            return false;
        }

        // Only the original object gets the database values; ShildCopy keeps the rejected edits,
        // and the dialog closes right after.
        mShildClass.Fill(databaseShild);
        return true;
    }
}
