/*
 * Moves label-printing data between the application and a MySQL database: label field rows, stored
 * images, fonts, code counts, orders and line records. The static helpers work on an already
 * opened MySqlConnection supplied by their caller. The public instance methods open their own
 * connection from ConnectionString, wait up to CONNECTION_TIMEOUT for it and check its state
 * before running anything. The row readers select whole rows and map each column by its
 * upper-cased name, so unknown columns are skipped and absent ones leave the object's defaults.
 * Failures are logged through Logging.LogSqlCatch and turned into results such as null, false, -1
 * or an empty string, and some methods also show the error message to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using lable_redo_v4.Views;
using MySql.Data.MySqlClient;

// Система нанесения цифровой маркировки

namespace sql_lr4;

internal partial class SQL_MySQL
{
    /// <summary>
    /// Обновление полей описания какого либо поля этикетки
    /// </summary>
    /// <param name="pc">Класс описывающий параметры поля</param>
    /// <param name="sqConnection">Параметры соединения с БД</param>
    private static int FieldUpdate(MainWindow mParent, lable_redo_v4.FieldClass pc, MySqlConnection sqConnection,
        bool isUpdateUuid)
    {
        // Writes the properties of pc back to its sFields row with one UPDATE per column. The
        // column list the database reports drives the loop, not a fixed list, so a column the
        // table lacks is never written. Returns -1 whether the updates ran or failed.
        string sCommand = "";

        long pcID = pc.id;

        // Numeric values are formatted straight into the SQL text: for column X, row 42 and Xmm 10
        // the template gives "update sFields set X = 10 where id = 42". Text values use the @value
        // parameter of the second template instead.
        string sSqlInt = "update sFields set {0} = {2} where id = {1}";
        string sSqlString = "update sFields set {0} = @value where id = {1}";

        List<string> Names = new List<string>();

        MySqlDataReader rdr;


        var command = new MySqlCommand();
        try
        {
            command.Connection = sqConnection;
            // Lists the column names of sfields in table order; each name drives one pass of the
            // loop below.
            command.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sfields' ORDER BY ORDINAL_POSITION";
            using (rdr = command.ExecuteReader())
            {
                while (rdr.Read())
                {
                    Names.Add((string)rdr.GetValue(0));
                }
            }
           

            // Each column has its own try block, so a failing column is logged and shown to the
            // user and the remaining columns are still written.
            foreach (string s in Names)
                try
                {
                    sCommand = "";
                    // Stays null for numeric columns; only text columns set it, and that decides
                    // whether @value is attached below.
                    string sParam = null;
                    // Matching uses the upper-cased name, but the name exactly as the schema
                    // returned it goes into the SQL. Columns not listed here, such as the UUID
                    // columns handled further down, leave sCommand empty.
                    switch (s.ToUpper())
                    {
                        case "SHILDNUM":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.ShildID);
                            break;
                        case "ISUSE":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.isUse);
                            break;
                        case "TYPE":
                            // The field type is stored as its integer enum value.
                            sCommand = string.Format(sSqlInt, s, pcID, (int)pc.fType);
                            break;
                        case "ADDIN":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.Addin);
                            break;
                        case "FIELDNAME":
                            sCommand = string.Format(sSqlString, s, pcID);
                            sParam = string.Format("{0}", pc.Name);
                            break;
                        case "X":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.Xmm);
                            break;
                        case "Y":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.Ymm);
                            break;
                        case "W":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.Wmm);
                            break;
                        case "H":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.Hmm);
                            break;
                        case "ANGLE":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.Angle);
                            break;
                        case "SFORMAT":
                            sCommand = string.Format(sSqlString, s, pcID);
                            sParam = string.Format("{0}", pc.sFormat);
                            break;
                        case "SFONTSIZE":
                            sCommand = string.Format(sSqlInt, s, pcID, pc.FontSize);
                            break;
                        case "SFONTNAME":
                            sCommand = string.Format(sSqlString, s, pcID);
                            sParam = string.Format("{0}", pc.FontName);
                            break;
                        case "CONTENT":
                            sCommand = string.Format(sSqlString, s, pcID);
                            sParam = string.Format("{0}", pc.Content);
                            break;
                    }

                    // An empty sCommand marks a column with no mapping, so nothing is executed for
                    // it.
                    if (sCommand != "")
                    {
                        command.CommandText = sCommand;
                        // One command object is reused for every column, so parameters from the
                        // previous statement are cleared before the next one runs.
                        command.Parameters.Clear();
                        if (sParam != null)
                            command.Parameters.AddWithValue("@value", sParam);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    Logging.LogSqlCatch(e, string.Format("ReadImage, field = {0}", s.ToUpper()));
                    Common_Class.MessageBoxShow(mParent, e.Message);
                }

            // UniqueID, shildUUID and ImageUUID are written only when requested, as one
            // parameterized statement on a new command.
            if (isUpdateUuid)
            {
                sCommand = string.Format(
                    "Update sFields set UniqueID = @uniqueid, shildUUID = @shildid, ImageUUID = @imageid where id = {0}",
                    pcID);

                command = new MySqlCommand(sCommand, sqConnection);
                command.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                command.Parameters.AddWithValue("@shildid", pc.ShildUUID);
                command.Parameters.AddWithValue("@imageid", pc.ImageUUID);

                command.ExecuteNonQuery();
            }
        }
        catch (Exception e)
        {
            // Reached when the column list cannot be read or the UUID update throws; errors on
            // single columns are handled inside the loop.
            Logging.LogSqlCatch(e, "FieldUpdate");
            Common_Class.MessageBoxShow(mParent, e.Message);
        }

        return -1;
    }


    /// <summary>
    /// Функция чтения картинки из БД
    /// </summary>
    /// <param name="sqConnection">Параметры соединения с БД</param>
    /// <param name="dbIndex">Идентификационный номер записи в таблице sImage</param>
    /// <param name="b_image">возвращаемая картинка</param>
    /// <returns>имя файла из которого была загружена картинка</returns>
    static string ReadImage(MySqlConnection sqConnection, int dbIndex, out byte[] b_image, out Guid uuid)
    {
        // Loads one sImage row by id. It returns the row's file name and passes the image bytes
        // and UUID back through the out parameters. Both outs are reset first, so a missing row
        // gives an empty name, null bytes and Guid.Empty.
        string sValue = "";

        uuid = Guid.Empty;
        b_image = null;
        string sCommand = $"select * from sImage where id = {dbIndex}";
        try
        {
            using (MySqlDataReader rdr = new MySqlCommand(sCommand, sqConnection).ExecuteReader())
            {
                // FieldCount is the number of columns, not rows; only the first row returned is
                // read.
                int iRecordCount = rdr.FieldCount;
                if (rdr.Read())
                {
                    object oValue;
                    for (int i = 0; i < iRecordCount; i++)
                    {
                        string sFieldType = rdr.GetDataTypeName(i).ToUpper();
                        oValue = rdr.GetValue(i);
                        string sFieldName = rdr.GetName(i).ToUpper();
                        try
                        {
                            switch (rdr.GetName(i).ToUpper())
                            {
                                case "ID":
                                    GetValueLong(oValue, sFieldType);
                                    break;
                                case "FILENAME":
                                    sValue = GetValueString(oValue);
                                    break;
                                case "UNIQUEID":
                                    uuid = GetValueGuid(oValue, sFieldType);
                                    break;
                                case "IMGDATA":
                                    // A NULL blob becomes a null array instead of failing the
                                    // cast.
                                    b_image = oValue != DBNull.Value ? (byte[])oValue : null;
                                    break;
                            }
                        }

                        catch (Exception e)
                        {
                            // A bad value in one column is logged and the other columns of the row
                            // are still read.
                            Logging.LogSqlCatch(e, "ReadImage, field = " + sFieldName);
                        }
                    }
                }

                // Also returned when the query finds no row, in which case the name is still
                // empty.
                return sValue;
            }
        }
        catch (Exception e)
        {
            // Errors from running the query give an empty name and Guid.Empty.
            Logging.LogSqlCatch(e, "ReadImage");
            uuid = Guid.Empty;
            return "";
        }
    }
    
    /// <summary>
    /// Функция записи новой картинки
    /// </summary>
    static int ImageInsert(MainWindow mParent, MySqlConnection sqConnection, string fImageName, Guid imageUUID,
        byte[] image)
    {
        try
        {
            // Stores a new image row and returns its new id, or -1 on failure.
            var command = new MySqlCommand();
            command.Connection = sqConnection;
            // With Guid.Empty the UniqueId column is left out of the INSERT, so the table's own
            // default applies; otherwise the given UUID is stored.
            if (imageUUID == Guid.Empty)
                command.CommandText = "INSERT INTO sImage (fileName,imgData) VALUES (@fileName,@image)";
            else
            {
                command.CommandText = "INSERT INTO sImage (fileName,UniqueId,imgData) VALUES (@fileName,@uuid,@image)";
                command.Parameters.AddWithValue("@uuid", imageUUID);
            }
            
            // Only the file-name part is kept, so "/data/img/logo.png" is stored as "logo.png". A
            // null name becomes an empty string because GetFileName returns null for null.
            command.Parameters.AddWithValue("@fileName", Path.GetFileName(fImageName) ?? "");
            // The blob parameter is sized to the array. A null image throws here, and the catch
            // then returns -1.
            command.Parameters.Add("@image", MySqlDbType.Blob, image.Length).Value = image;
            command.ExecuteNonQuery();

            // GetLastInsertId is called on the same connection right after the INSERT, and its
            // long result is narrowed to int.
            return (int)GetLastInsertId(sqConnection);
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "ImageInsert");
            // The message box appears only when the call runs on the Avalonia UI thread; from
            // other threads the error is only logged.
            if (Dispatcher.UIThread.CheckAccess()) Common_Class.MessageBoxShow(mParent, e.Message);
            return -1;
        }
    }

   

    /// <summary>
    /// Функция обновления картинки
    /// </summary>
    /// <param name="mParent">Родительское окно</param>
    /// <param name="sqConnection">Параметры соединения с БД</param>
    /// <param name="fImageName">Имя файла из которого была загружена картинка</param>
    /// <param name="image">Массив байтов - картинка</param>
    /// <param name="picID">Идентификационный номер записи в таблице sImage</param>
    static int ImageUpdate(MainWindow mParent, MySqlConnection sqConnection, string fImageName, byte[] image, int picID)
    {
        try
        {
            // Replaces the file name and bytes of an existing sImage row. It returns picID after
            // the statement runs, even when no row had that id, and -1 when anything throws.
            var command = new MySqlCommand()
            {
                Connection = sqConnection,
                CommandText = string.Format("update sImage set fileName = @fileName,imgData =@image where id = {0}",
                    picID)
            };
            // Stores the file name the same way as ImageInsert, stripping the path and turning
            // null into an empty string.
            command.Parameters.AddWithValue("@fileName", Path.GetFileName(fImageName) ?? "");
            command.Parameters.Add("@image", MySqlDbType.Blob, image.Length).Value = image;
            command.ExecuteNonQuery();

            return picID;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "ImageUpdate");
            Common_Class.MessageBoxShow(mParent, e.Message);
            return -1;
        }
    }

    /// <summary>
    /// Функция удаления записи о картинке из таблицы sImage
    /// </summary>
    /// <param name="dbIndex">Идентификационный номер записи в таблице sImage</param>
    /// <param name="sqConnection">Параметры соединения с БД</param>
    private static bool ImageDelete(int dbIndex, MySqlConnection sqConnection)
    {
        try
        {
            string sCommand = $"delete from sImage where id = {dbIndex}";
            // True only when at least one row was removed. A missing id gives false, and so does
            // any error, which is logged but not shown to the user.
            return new MySqlCommand(sCommand, sqConnection).ExecuteNonQuery() > 0;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "ImageUpdate");

            return false;
        }
    }
    
    /// <summary>
    /// Запись шрифтов поддерживающих кирилицу в БД
    /// </summary>
    public List<GFonts> StoreFonts(List<GFonts> listFonts, bool isNewDBase)
    {
        try
        {
            // A missing connection string throws here and is handled by the catch below, so the
            // method returns null.
            string connectionString = ConnectionString?.GetConnectionString();
            if (connectionString == null)
                throw new InvalidOperationException("Connection string is not configured");

            using (var sqConnection = new MySqlConnection(connectionString))
            {
                // Waits at most CONNECTION_TIMEOUT for the open. If the open has not finished, the
                // state check below returns null; a failed open throws out of Wait and ends in the
                // catch.
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "StoreFonts");
                    return null;
                }

                // The database's list is read before any change, so the second pass can find rows
                // that listFonts no longer contains.
                List<GFonts> dbFonts = ReadGFonts(sqConnection);
                var command = new MySqlCommand();
                command.Connection = sqConnection;

                // First pass: entries marked deleted that already have a database id are removed,
                // and their isUpdate and isDeleted flags are cleared.
                if (listFonts!= null)
                    for (int i = 0; i < listFonts.Count; i++)
                        if (listFonts[i].isDeleted && listFonts[i].id > 0)
                        {
                            MySQL_Exec(command,$"delete FROM sGFonts where id = {listFonts[i].id}");
                            listFonts[i].isUpdate = listFonts[i].isDeleted = false;
                        }

                // Second pass: every database row whose id matches no entry in listFonts is
                // deleted. Each row is first assumed deleted and cleared when a match is found, so
                // a null listFonts deletes all rows.
                if (dbFonts != null)
                    for (int i = 0; i < dbFonts.Count; i++)
                    {
                        dbFonts[i].isDeleted = true;
                        if (listFonts != null)
                            foreach (var s in listFonts)
                            {
                                if (s.id == dbFonts[i].id) dbFonts[i].isDeleted = false;
                            }

                        if (dbFonts[i].isDeleted)
                        {
                            MySQL_Exec(command, $"delete FROM sGFonts where id = {dbFonts[i].id}");
                            dbFonts[i].isUpdate = dbFonts[i].isDeleted = false;
                        }
                    }
                        // Third pass: entries with id 0, or all entries when isNewDBase is set,
                        // are inserted and get new ids from the table. Other entries are written
                        // back only when isUpdate is set.
                        if (listFonts != null)
                            foreach (var s in listFonts)
                            {
                                // The non-short-circuit | evaluates both sides, which gives the
                                // same result as || here.
                                if (s.id == 0 | isNewDBase)
                                {
                                    // Font data of 10 bytes or less is treated as absent, and the
                                    // row is inserted without fontData.
                                    if (s.fontData != null && s.fontData.Length > 10)
                                    {
                                        command.CommandText =
                                            $"INSERT INTO sGFonts (fileName,TSC_Name,Godex_Name,isUser,fontData) VALUES (@fileName,@tscName,@godexName,{s.isUser},@image)";

                                        // The command object is shared by every statement, so
                                        // parameters are cleared each time before the new set is
                                        // added.
                                        command.Parameters.Clear();
                                        command.Parameters
                                            .Add("@image", MySqlDbType.Blob, s.fontData.Length).Value =
                                            s.fontData;
                                    }
                                    else
                                    {
                                        command.CommandText =
                                            $"INSERT INTO sGFonts (fileName,TSC_Name,Godex_Name,isUser) VALUES (@fileName,@tscName,@godexName,{s.isUser})";
                                        command.Parameters.Clear();
                                    }

                                    command.Parameters.AddWithValue("@fileName", s.FileName ?? "");
                                    command.Parameters.AddWithValue("@tscName", s.TscName ?? "");
                                    command.Parameters.AddWithValue("@godexName", s.GodexName ?? "");
                                    command.ExecuteNonQuery();
                                }
                                else if (s.isUpdate)
                                {
                                    // Without usable font data the UPDATE keeps the stored
                                    // fontData and changes only the names and isUser.
                                    if (s.fontData != null && s.fontData.Length > 10)
                                    {
                                        command.CommandText =
                                            $"Update sGFonts  set fileName = @fileName,TSC_Name = @tscName,Godex_Name=@godexName,isUser = { s.isUser},fontData =@image  where id = {s.id}";
                                        command.Parameters.Clear();
                                        command.Parameters.Add("@image", MySqlDbType.Blob, s.fontData.Length).Value =
                                            s.fontData;
                                    }
                                    else
                                    {
                                        command.CommandText =
                                            $"Update sGFonts  set fileName = @fileName,TSC_Name = @tscName,Godex_Name=@godexName,isUser = { s.isUser}  where id = {s.id}";
                                        command.Parameters.Clear();
                                    }

                                    command.Parameters.AddWithValue("@fileName", s.FileName ?? "");
                                    command.Parameters.AddWithValue("@tscName", s.TscName ?? "");
                                    command.Parameters.AddWithValue("@godexName", s.GodexName ?? "");
                                    command.ExecuteNonQuery();
                                }
                            }

                        // Re-reading returns the rows together with the ids the database assigned
                        // to newly inserted fonts.
                        return ReadGFonts(sqConnection);

            }
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "StoreFonts");
            return null;
        }
    }


    /// <summary>
    /// Прочитать из БД количество кодов
    /// </summary>
    /// <param name="GTIN"> Фильтр по GTIN</param>
    /// <param name="OrderId">Номер формируемой нарму</param>
    public CriptoStatistic GetCriptoStatistic(string GTIN, long OrderId)
    {
        // Counts sCripto codes with uuid = 0 in five groups (all, used, checked, free, waiting for
        // upload) using one UNION query. Returns the counts in a CriptoStatistic, or null on a
        // connection or query error.
        try
        {
            string connectionString = ConnectionString?.GetConnectionString();
            if (connectionString == null)
                throw new InvalidOperationException("Connection string is not configured");

            using (var sqConnection = new MySqlConnection(connectionString))
            {
            // A connection that did not open in time is logged and gives null rather than an
            // exception.
            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                Logging.LogSqlCatch("Connection error,", "GetCriptoStatistic");
                return null;
            }

            // A positive OrderId keeps that order's codes plus codes with orderId 0. OrderId 15
            // adds " and (orderId=0 or orderid = 15)" to each of the five selects.
            string sFilter = "";
            if (OrderId > 0)
                sFilter = $" and (orderId=0 or orderid = {OrderId})";

            // An empty GTIN counts all codes; otherwise GTIN is matched with LIKE, so the caller
            // may pass % or _ wildcards. Each select returns one row tagged with its group name,
            // and the distinct tags keep UNION from merging groups with equal counts.
            var command = new MySqlCommand(GTIN == ""
                ? $"select count(id), 'All'  from sCripto where uuid=0 {sFilter} union select count(id), 'Used'  from sCripto where uuid=0  and isUsed = 1 {sFilter} union select count(id), 'Checked'  from sCripto where uuid=0  and  isCheck = 1  {sFilter} union select count(id), 'Free'  from sCripto where uuid=0  and  isUsed = 0 and isCheck = 0 and isEnable = 1  {sFilter} union select count(id), 'ToUpload'  from sCripto where uuid=0  and  isUsed = 1 and isCheck = 1 and isEnable = 1 and isSend = 0  {sFilter}"
                : $"select count(id), 'All'  from sCripto where uuid=0  and  GTIN like @gtin {sFilter} union select count(id), 'Used'  from sCripto where uuid=0  and  GTIN like @gtin and isUsed = 1  {sFilter} union select count(id), 'Checked'  from sCripto where uuid=0  and  GTIN like @gtin and isCheck = 1  {sFilter} union select count(id), 'Free'  from sCripto where uuid=0  and  GTIN like @gtin and isUsed = 0 and isCheck = 0 and isEnable = 1  {sFilter} union select count(id), 'ToUpload'  from sCripto where uuid=0  and  GTIN like @gtin and isUsed = 1 and isCheck = 1 and isEnable = 1 and isSend = 0  {sFilter}",
                sqConnection);
            // The parameter is added even when the chosen query text does not use it.
            command.Parameters.AddWithValue("@gtin", GTIN);

            // Any group whose row does not come back keeps the CriptoStatistic default.
            CriptoStatistic ret = new CriptoStatistic();


            using (var rdr = command.ExecuteReader())
                while (rdr.Read())
                {
                    string sFieldType = rdr.GetDataTypeName(0).ToUpper();

                    // The count is converted through GetValueLong using the column's reported type
                    // and then narrowed to int.
                    int count = (int)GetValueLong(rdr.GetValue(0), sFieldType);
                    // The tag is upper-cased before matching, so 'ToUpload' matches TOUPLOAD.
                    string sTitle = ((string)rdr.GetValue(1)).ToUpper();

                    try
                    {
                        switch (sTitle)
                        {
                            case "ALL":
                                ret.All = count;
                                break;
                            case "FREE":
                                ret.Free = count;
                                break;
                            case "CHECKED":
                                ret.Checked = count;
                                break;
                            case "USED":
                                ret.Used = count;
                                break;
                            case "TOUPLOAD":
                                ret.NeedToUpload = count;
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.LogSqlCatch(e, "GetCriptoStatistic, field = " + sTitle);
                    }
                }

            return ret;
            }
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "GetCriptoStatistic");
            return null;
        }
    }

    public bool ReadOrders(ref DataBaseClass mDBaseInfo, bool isOnlyOpened)
    {
        // Fills the orders and lines of the passed DataBaseClass over one connection. Returns true
        // when the orders were read, even if none were found. A null mDBaseInfo throws at the
        // assignment below, and the method then returns false.
        try
        {
            string connectionString = ConnectionString?.GetConnectionString();
            if (connectionString == null)
                throw new InvalidOperationException("Connection string is not configured");

            DataBaseClass DBaseInfo = new DataBaseClass();

            using (var sqConnection = new MySqlConnection(connectionString))
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "ReadOrders");
                    return false;
                }

                // OrderId 0 and LineId 0 select every order, limited to open ones when
                // isOnlyOpened is set. A read error leaves orders null, which makes the method
                // return false.
                mDBaseInfo.orders = ReadOrders(sqConnection, 0, 0, isOnlyOpened);
                // A failed line read becomes an empty list, so callers can enumerate lines without
                // a null check.
                mDBaseInfo.lines = ReadLineData(sqConnection, 0) ?? new List<LineInfoClass>();
            }

            return mDBaseInfo.orders != null;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "ReadOrders");
            return false;
        }
    }

    /// <summary>
    /// Прочитать из БД информацию о заданиях на маркировку
    /// </summary>
    /// <param name="sqConnection">Параметры соединения с БД</param>
    /// <param name="OrderId">Номер формируемой нарму</param>
    /// <param name="LineId">Номер линии для которой нужно вернуть список нарядов</param>
    private static List<OrderClass> ReadOrders(MySqlConnection sqConnection, int OrderId, int LineId, bool isOnlyOpened)
    {
        // Reads sOrders rows in id order into OrderClass objects. Returns an empty list when
        // nothing matches and null when the query fails.
        try
        {
            // sqFilter starts with "and", so it can only follow an existing where clause. That is
            // why the branch with neither id writes its own where clause.
            string sqFilter = isOnlyOpened ? " and isClosed = 0 " : "";

            string sCommand;
            // A positive LineId keeps orders of that line and orders with LineId 0. For example,
            // LineId 3, OrderId 0 and isOnlyOpened true give "where (LineId=0 or LineId=3) and
            // isClosed = 0 order by id".
            if (LineId > 0)
                sCommand = OrderId <= 0
                    ? $"SELECT * FROM sOrders where  (LineId=0 or LineId={LineId}) {sqFilter} order by id"
                    : $"SELECT * FROM sOrders where  ID = {OrderId} and (LineId=0 or LineId={LineId}) {sqFilter} order by id";
            else
                sCommand = OrderId <= 0
                    ? $"SELECT * FROM sOrders   {(isOnlyOpened ? "where isClosed = 0 " : "")} order by id"
                    : $"SELECT * FROM sOrders where  ID = {OrderId}  {sqFilter} order by id";

            var command = new MySqlCommand(sCommand, sqConnection);

            List<OrderClass> ret = new List<OrderClass>();

            using (var rdr = command.ExecuteReader())
            {
                int iRecordCount = rdr.FieldCount;
                while (rdr.Read())
                {
                    // Each row starts from a new OrderClass(0), so columns that are missing or
                    // fail to convert keep its defaults.
                    OrderClass order = new OrderClass(0);
                    for (int i = 0; i < iRecordCount; i++)
                    {
                        string sFieldType = rdr.GetDataTypeName(i).ToUpper();
                        object oValue = rdr.GetValue(i);
                        string sFieldName = rdr.GetName(i).ToUpper();
                        try
                        {
                            // Columns are matched by their upper-cased name, so unknown columns
                            // are ignored and the table's column order does not matter.
                            switch (rdr.GetName(i).ToUpper())
                            {
                                case "ID":
                                    order.ID = GetValueLong(oValue, sFieldType);
                                    break;
                                case "UNIQUEID":
                                    order.UniqueId = GetValueGuid(oValue, sFieldType);
                                    break;
                                case "ORDERNUM":
                                    order.OrderNum = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ISUSE":
                                    order.isUse = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ORDERNAME":
                                    order.OrderName = GetValueString(oValue);
                                    break;
                                case "PRODUCTION":
                                    order.ProductionId = GetValueLong(oValue, sFieldType);
                                    break;
                                case "PRODUUID":
                                    order.ProdUUId = GetValueGuid(oValue, sFieldType);
                                    break;
                                case "WEIGTHTOTAL":
                                    order.WeightTotal = GetValueInt(oValue, sFieldType);
                                    break;
                                case "WEIGTHCURRENT":
                                    order.WeightCurrent = GetValueInt(oValue, sFieldType);
                                    break;
                                case "WEIGTHBOX":
                                    order.WeightBox = GetValueInt(oValue, sFieldType);
                                    break;
                                case "INWORK":
                                    order.inWork = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ISPRINT":
                                    order.isPrint = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ISCLOSED":
                                    order.isClosed = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ISUSESCALE":
                                    order.isUseScale = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ISUSEPRINTERLOCAL":
                                    order.isUsePrinterLocal = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ISUSECAMERA":
                                    order.isUseCamera = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ITEMSINBOX":
                                    order.ItemsInBox = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ITEMSCOUNT":
                                    order.ItemsCount = GetValueInt(oValue, sFieldType);
                                    break;
                                case "BOXCOUNT":
                                    order.BoxCount = GetValueInt(oValue, sFieldType);
                                    break;
                                case "BOXTOTAL":
                                    order.BoxTotal = GetValueInt(oValue, sFieldType);
                                    break;
                                case "BOXINPALLETT":
                                    order.BoxInPalett = GetValueInt(oValue, sFieldType);
                                    break;
                                case "LINEID":
                                    order.LineID = GetValueInt(oValue, sFieldType);
                                    break;
                                case "LISTLINES":
                                    order.ListLines = GetValueString(oValue);
                                    break;
                                case "ORDERDATE":
                                    // ORDERDATE is cast directly to DateTime, so a NULL date
                                    // throws, is logged below, and leaves both date properties
                                    // unchanged. The text form uses the current culture's short
                                    // date pattern.
                                    order.OrderDateDT = (DateTime)oValue;
                                    order.OrderDate = order.OrderDateDT.ToShortDateString();
                                    break;
                                case "ISUSEORDERDATE":
                                    order.isUseOrderDate = GetValueInt(oValue, sFieldType);
                                    break;
                                case "CUSTOMER":
                                    order.Customer = GetValueString(oValue);
                                    break;
                                case "SERIAL":
                                    order.Serial = GetValueString(oValue);
                                    break;
                                case "FIELD1":
                                    order.OrderField1 = GetValueString(oValue);
                                    break;
                                case "FIELD2":
                                    order.OrderField2 = GetValueString(oValue);
                                    break;
                                case "FIELD3":
                                    order.OrderField3 = GetValueString(oValue);
                                    break;
                                case "FIELD4":
                                    order.OrderField4 = GetValueString(oValue);
                                    break;
                                case "FIELD5":
                                    order.OrderField5 = GetValueString(oValue);
                                    break;
                                case "FIELD6":
                                    order.OrderField6 = GetValueString(oValue);
                                    break;
                                case "FIELD7":
                                    order.OrderField7 = GetValueString(oValue);
                                    break;
                                case "FIELD8":
                                    order.OrderField8 = GetValueString(oValue);
                                    break;
                                case "FIELD9":
                                    order.OrderField9 = GetValueString(oValue);
                                    break;
                                case "FIELD10":
                                    order.OrderField10 = GetValueString(oValue);
                                    break;
                                case "BATCH":
                                    order.Batch = GetValueString(oValue);
                                    break;
                                case "CUSTOMEAN13":
                                    order.CustomEAN13 = GetValueString(oValue);
                                    break;
                                case "CUSTOMEAN128":
                                    order.CustomEAN128 = GetValueString(oValue);
                                    break;
                                case "CUSTOMITF14":
                                    order.CustomITF14 = GetValueString(oValue);
                                    break;
                                case "WEIGHTPALLETT":
                                    order.WeightPallett = GetValueInt(oValue, sFieldType);
                                    break;
                                case "ITEMSPALLETTCOUNT":
                                    order.ItemsPalettCount = GetValueInt(oValue, sFieldType);
                                    break;
                                case "PALLETTCOUNT":
                                    order.PalettCount = GetValueInt(oValue, sFieldType);
                                    break;
                                case "BOXPALLETTCOUNT":
                                    order.BoxPallettCount = GetValueInt(oValue, sFieldType);
                                    break;
                                case "STORLIFE":
                                    order.StorLife = GetValueInt(oValue, sFieldType);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // A bad column is logged and the rest of the row is still read; the
                            // order is added to the list either way.
                            Logging.LogSqlCatch(e, "ReadOrders, field = " + sFieldName);
                        }
                    }

                    ret.Add(order);
                }
            }

            return ret;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "ReadOrders");
            return null;
        }
    }

    public static List<LineInfoClass> ReadLineData(MySqlConnection sqConnection, int lineID)
    {
        // Reads sLines rows into LineInfoClass objects: all rows when lineID is 0, otherwise only
        // rows with that LineID. Returns an empty list when nothing matches and null when the
        // query fails.
        List<LineInfoClass> lines = new List<LineInfoClass>();
        try
        {
            string sCommand = lineID != 0
                ? string.Format("select * from sLines where LineID={0}", lineID)
                : string.Format("select * from sLines");
            using (MySqlDataReader rdr = new MySqlCommand(sCommand, sqConnection).ExecuteReader())
            {
                int iRecordCount = rdr.FieldCount;
                while (rdr.Read())
                {
                    // Each line object is built with the requested lineID, which is 0 when all
                    // lines are read, before the row's columns are applied.
                    LineInfoClass line = new LineInfoClass(lineID);

                    for (int i = 0; i < iRecordCount; i++)
                    {
                        string sFieldType = rdr.GetDataTypeName(i).ToUpper();
                        object oValue = rdr.GetValue(i);
                        string sFieldName = rdr.GetName(i).ToUpper();
                        try
                        {
                            // Uses the same name-based mapping as the order reader: unknown
                            // columns are skipped, and a failing column is logged without dropping
                            // the row.
                            switch (rdr.GetName(i).ToUpper())
                            {
                                case "ID":
                                    line.ID = GetValueLong(oValue, sFieldType);
                                    break;
                                case "LINEID":
                                    line.LineId = GetValueInt(oValue, sFieldType);
                                    break;
                                case "INWORK":
                                    line.inWork = GetValueInt(oValue, sFieldType);
                                    break;
                                case "LINESTATUS":
                                    line.LineStatus = GetValueString(oValue);
                                    break;
                                case "CURRENTORDERID":
                                    line.CurrentOrderId = GetValueLong(oValue, sFieldType);
                                    break;
                                case "CURRENTBOXID":
                                    line.CurrentBoxId = GetValueLong(oValue, sFieldType);
                                    break;
                                case "CURRENTPALLETT":
                                    line.CurrentPallettId = GetValueLong(oValue, sFieldType);
                                    break;
                                case "CURRENTBOXCNT":
                                    line.CurrentBoxCnt = GetValueInt(oValue, sFieldType);
                                    break;
                                case "CURRENTPALLETTID":
                                    line.CurrentPallettId = GetValueLong(oValue, sFieldType);
                                    break;
                                case "CURRENTPALLETTCNT":
                                    line.CurrentPallettCnt = GetValueInt(oValue, sFieldType);
                                    break;
                                case "CURRENTSTAFFID":
                                    line.CurrentStaffId = GetValueLong(oValue, sFieldType);
                                    break;
                                case "CURRENTWEIGHT":
                                    line.CurrentWeight = GetValueInt(oValue, sFieldType);
                                    break;
                                case "CURRENTITEMSCNT":
                                    line.CurrentItemsCnt = GetValueInt(oValue, sFieldType);
                                    break;
                                case "LINEINFO":
                                    line.LineInfo = GetValueString(oValue);
                                    break;
                                case "IP_ADDRESS":
                                    line.IP_Address = GetValueString(oValue);
                                    break;
                                case "TYPEDB":
                                    line.TypeDB = GetValueString(oValue);
                                    break;
                                case "DBASE":
                                    line.DBase = GetValueString(oValue);
                                    break;
                                case "LOGIN":
                                    line.Login = GetValueString(oValue);
                                    break;
                                case "PWD":
                                    line.Pwd = GetValueString(oValue);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.LogSqlCatch(e, "ReadLineData, field = " + sFieldName);
                        }
                    }

                    lines.Add(line);
                }
            }

            return lines;
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "ReadLineData");
        }

        // Reached only after an exception has been logged.
        return null;
    }

    /// <summary>
    /// Выполнить произвольный запрос. Параметры передаются как @Par0, @Par1 ...
    /// </summary>
    /// <param name="Query">Текст запроса</param>
    /// <param name="Parameters">Значения параметров</param>
    public int ExecuteCommonQuery(string Query, List<string> Parameters)
    {
        // Runs one non-query statement on its own connection. Returns the affected row count, -1
        // when the connection does not open in time, and -2 when anything throws, in which case
        // the message is also shown to the user.
        try
        {
            string connectionString = ConnectionString?.GetConnectionString();
            if (connectionString == null)
                throw new InvalidOperationException("Connection string is not configured");

            using (var sqConnection = new MySqlConnection(connectionString))
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "ExecuteCommonQuery");
                    return -1;
                }


                var command = new MySqlCommand(Query, sqConnection);

                // Parameters are bound by position and always passed as strings: for ["A", "B"]
                // the query can use @Par0 = "A" and @Par1 = "B". A null list runs the query with
                // no parameters.
                if (Parameters != null)
                    for (int i = 0; i < Parameters.Count; i++)
                        command.Parameters.AddWithValue(string.Format("@Par{0}", i), Parameters[i]);

                return command.ExecuteNonQuery();
            }
        }
        catch (Exception e)
        {
            Logging.LogSqlCatch(e, "ExecuteCommonQuery whith pars");
            Common_Class.MessageBoxShow(mParent, e.Message);
            return -2;
        }
    }
}
