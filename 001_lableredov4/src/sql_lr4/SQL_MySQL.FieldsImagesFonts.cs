/*
 * Moves label-designer data between the application's objects and a MySQL database: label field
 * rows in sFields, images in sImage, printer fonts in sGFonts, statistics over codes in sCripto,
 * production orders in sOrders and line records in sLines. The private static helpers take a
 * connection the caller already opened. The public methods each open their own connection from
 * ConnectionString, wait up to CONNECTION_TIMEOUT for it, and close it through `using` when done.
 * Readers map columns by upper-cased column name, so the order of columns does not matter. A
 * column that fails to convert is logged and skipped, and the rest of the row is still read.
 * Failures are logged, sometimes shown in a message box, and turned into -1, false or null results
 * instead of being thrown.
 */
using Avalonia.Threading;
using Common;
using lable_redo_v4;
using lable_redo_v4.Views;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using static Common.Common_Class;

namespace sql_lr4;

internal partial class SQL_MySQL
{
    /// <summary>
    /// Writes every known property of one label field back to its sFields row (`pc.id`), one UPDATE
    /// per column. The column list comes from information_schema, so only columns that exist in the
    /// table are touched. When isUpdateUuid is set, the UniqueID, shildUUID and ImageUUID columns
    /// are then written in one extra statement. The caller must pass an open connection. Both the
    /// success path and the failure path return -1.
    /// </summary>
    private static int FieldUpdate(MainWindow? mParent, FieldClass pc, MySqlConnection sqConnection, bool isUpdateUuid)
    {
        var qString = "";
        var indx = pc.id;
        // Template for numeric columns: {0} is the column name, {1} the row id and {2} the value,
        // all put into the SQL text by string.Format. For example, column X with id 5 and Xmm 12
        // gives "update sFields set X = 12 where id = 5".
        var qStringNum = "update sFields set {0} = {2} where id = {1}";
        // Template for text columns: the value is passed as the @value parameter rather than in
        // the SQL text, so quotes inside names, formats or content need no escaping.
        var qStringStr = "update sFields set {0} = @value where id = {1}";
        var l_clIntFields = new List<string>();
        var fields = new MySqlCommand();
        try
        {
            fields.Connection = sqConnection;
            // Lists the table's column names in table order. The switch below uses these names, so
            // each column gets its own UPDATE.
            fields.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sfields' ORDER BY ORDINAL_POSITION";
            using (var sqlReader = fields.ExecuteReader())
            {
                while (sqlReader.Read())
                {
                    l_clIntFields.Add((string)sqlReader.GetValue(0));
                }
            }
            // Each column has its own try block, so one failed UPDATE is logged and shown and the
            // remaining columns are still written.
            foreach (var FldName in l_clIntFields)
            {
                try
                {
                    qString = "";
                    string? strValue = null;
                    // Names are matched upper-cased, so the column's case in the schema does not
                    // matter. Columns not listed here, such as id, leave qString empty and are
                    // skipped. Text cases also set strValue, and a null property is stored as an
                    // empty string.
                    switch (FldName.ToUpper())
                    {
                        case "SHILDNUM":
                            qString = string.Format(qStringNum, FldName, indx, pc.ShildID);
                            break;
                        case "ISUSE":
                            qString = string.Format(qStringNum, FldName, indx, pc.isUse);
                            break;
                        case "TYPE":
                            qString = string.Format(qStringNum, FldName, indx, (int)pc.fType);
                            break;
                        case "ADDIN":
                            qString = string.Format(qStringNum, FldName, indx, pc.Addin);
                            break;
                        case "FIELDNAME":
                            qString = string.Format(qStringStr, FldName, indx);
                            strValue = pc.Name ?? "";
                            break;
                        case "X":
                            qString = string.Format(qStringNum, FldName, indx, pc.Xmm);
                            break;
                        case "Y":
                            qString = string.Format(qStringNum, FldName, indx, pc.Ymm);
                            break;
                        case "W":
                            qString = string.Format(qStringNum, FldName, indx, pc.Wmm);
                            break;
                        case "H":
                            qString = string.Format(qStringNum, FldName, indx, pc.Hmm);
                            break;
                        case "ANGLE":
                            qString = string.Format(qStringNum, FldName, indx, pc.Angle);
                            break;
                        case "SFORMAT":
                            qString = string.Format(qStringStr, FldName, indx);
                            strValue = pc.sFormat ?? "";
                            break;
                        case "SFONTSIZE":
                            qString = string.Format(qStringNum, FldName, indx, pc.FontSize);
                            break;
                        case "SFONTNAME":
                            qString = string.Format(qStringStr, FldName, indx);
                            strValue = pc.FontName ?? "";
                            break;
                        case "CONTENT":
                            qString = string.Format(qStringStr, FldName, indx);
                            strValue = pc.Content ?? "";
                            break;
                    }
                    // qString is reset to "" at the start of every loop pass, so an unmatched
                    // column never re-runs the previous column's statement.
                    if (qString != "")
                    {
                        fields.CommandText = qString;
                        // The same command object is reused for every column. Parameters are
                        // cleared first, so a numeric UPDATE does not carry the @value left over
                        // from the previous text column.
                        fields.Parameters.Clear();
                        if (strValue != null)
                        {
                            fields.Parameters.AddWithValue("@value", strValue);
                        }
                        fields.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // The failing column name is included in the log. The message box uses mParent
                    // with the null-forgiving operator, so the caller is expected to pass a
                    // window.
                    Logging.LogSqlCatch(ex, string.Format("ReadImage, field = {0}", FldName.ToUpper()));

                    MessageBoxShow(mParent!, ex.Message);
                }
            }
            // The UUID columns are written with a new command, so the earlier command's text and
            // parameters cannot affect this statement.
            if (isUpdateUuid)
            {
                qString = string.Format("Update sFields set UniqueID = @uniqueid, shildUUID = @shildid, ImageUUID = @imageid where id = {0}", indx);
                fields = new MySqlCommand(qString, sqConnection);
                fields.Parameters.AddWithValue("@uniqueid", pc.UniqueId);
                fields.Parameters.AddWithValue("@shildid", pc.ShildUUID);
                fields.Parameters.AddWithValue("@imageid", pc.ImageUUID);
                fields.ExecuteNonQuery();
            }
            return -1;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "FieldUpdate");
            MessageBoxShow(mParent!, ex.Message);
        }
        return -1;
    }

    /// <summary>
    /// Loads one sImage row by id. Returns its file name, and passes out the image bytes and the
    /// unique id. The first row only is read. If there is no row, the result is "", b_image is null
    /// and uuid is Guid.Empty. A query failure gives the same values. Each column is converted
    /// inside its own try, so a bad UNIQUEID still lets FILENAME and IMGDATA be read.
    /// </summary>
    private static string ReadImage(MySqlConnection sqConnection, int dbIndex, out byte[] b_image, out Guid uuid)
    {
        var imageFName = "";
        uuid = Guid.Empty;
        var qString = String.Format("select * from sImage where id = {0}", dbIndex);
        b_image = null;
        try
        {
            using (var sqlReader = new MySqlCommand(qString, sqConnection).ExecuteReader())
            {
                var fieldCnt = sqlReader.FieldCount;
                if (sqlReader.Read())
                {
                    for (var i = 0; i < fieldCnt; i++)
                    {
                        var fieldTypeName = sqlReader.GetDataTypeName(i).ToUpper();
                        var rValue = sqlReader.GetValue(i);
                        var rKey = sqlReader.GetName(i).ToUpper();
                        try
                        {
                            if (rKey == "ID")
                            {
                                GetValueLong(rValue, fieldTypeName);
                            }
                            else if (rKey == "FILENAME")
                            {
                                imageFName = GetValueString(rValue);
                            }
                            else if (rKey == "UNIQUEID")
                            {
                                uuid = GetValueGuid(rValue, fieldTypeName);
                            }
                            else if (rKey == "IMGDATA")
                            {
                                // A NULL blob becomes a null array rather than an exception. Any
                                // other value is expected to come back from the reader as byte[].
                                b_image = rValue != DBNull.Value ? (byte[])rValue : null;
                            }
                        }
                        catch (Exception exception)
                        {
                            Logging.LogSqlCatch(exception, "ReadImage, field = " + rKey);
                        }
                    }
                }
                // Returning inside `using` disposes the reader before the file name reaches the
                // caller.
                return imageFName;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "ReadImage");
            uuid = Guid.Empty;
        }
        return "";
    }

    /// <summary>
    /// Inserts a new sImage row holding the file name and the image bytes, and returns the new row
    /// id. Returns -1 if anything fails. The image array must not be null, because its Length sizes
    /// the blob parameter, and a null array makes the call fail and return -1.
    /// </summary>
    private static int ImageInsert(MainWindow? mParent, MySqlConnection sqConnection, string fImageName, Guid imageUUID, byte[] image)
    {
        try
        {
            var cmd = new MySqlCommand();
            cmd.Connection = sqConnection;
            // An empty Guid leaves the UniqueId column out of the INSERT, so the table's own
            // default for that column applies. Any other Guid is stored as given.
            if (imageUUID == Guid.Empty)
            {
                cmd.CommandText = "INSERT INTO sImage (fileName,imgData) VALUES (@fileName,@image)";
            }
            else
            {
                cmd.CommandText = "INSERT INTO sImage (fileName,UniqueId,imgData) VALUES (@fileName,@uuid,@image)";
                cmd.Parameters.AddWithValue("@uuid", imageUUID);
            }
            // Only the file name is stored, without its directory: for example
            // "/labels/img/logo.png" becomes "logo.png".
            cmd.Parameters.AddWithValue("@fileName", Path.GetFileName(fImageName) ?? "");
            // The blob parameter is typed and sized to the array, so the bytes are sent as binary
            // data, not as text.
            var param = cmd.Parameters.Add("@image", MySqlDbType.Blob, image.Length);
            param.Value = image;
            cmd.ExecuteNonQuery();
            // MySQL's last insert id is kept per connection, so this must run on the same
            // connection right after the INSERT. The value is cast from the returned number to
            // int.
            return (int)GetLastInsertId(sqConnection);
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "ImageInsert");
            // The error box is shown only when this code already runs on the Avalonia UI thread. A
            // call from a background thread just logs the error and returns -1.
            if (Dispatcher.UIThread.CheckAccess())
            {
                MessageBoxShow(mParent!, ex.Message);
            }
        }
        return -1;
    }

    /// <summary>
    /// Replaces the file name and image bytes of an existing sImage row. Returns picID on success
    /// and -1 on failure. UniqueId is left as it is. An id that matches no row still returns picID,
    /// because the affected row count is not checked.
    /// </summary>
    private static int ImageUpdate(MainWindow? mParent, MySqlConnection sqConnection, string fImageName, byte[] image, int picID)
    {
        try
        {
            var quEITmp = new MySqlCommand
            {
                Connection = sqConnection,
                CommandText = string.Format("update sImage set fileName = @fileName,imgData =@image where id = {0}", picID)
            };
            quEITmp.Parameters.AddWithValue("@fileName", Path.GetFileName(fImageName) ?? "");
            var param = quEITmp.Parameters.Add("@image", MySqlDbType.Blob, image.Length);
            param.Value = image;
            quEITmp.ExecuteNonQuery();
            // The caller gets back the same id it passed in, so a success can be told apart from
            // the -1 failure value.
            return picID;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "ImageUpdate");
            MessageBoxShow(mParent!, ex.Message);
        }
        return -1;
    }

    /// <summary>
    /// Deletes one sImage row by id. Returns true only when at least one row was removed. It
    /// returns false both when no row has that id and when the statement fails; a failure is
    /// logged.
    /// </summary>
    private static bool ImageDelete(int dbIndex, MySqlConnection sqConnection)
    {
        var Query_Imgs = "delete from sImage where id = " + dbIndex;

        try
        {
            var quEITmp = new MySqlCommand(Query_Imgs, sqConnection);
            return quEITmp.ExecuteNonQuery() > 0;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "ImageUpdate");
        }
        return false;
    }

    #region Fonts

    /// <summary>
    /// Opens its own connection and returns every row of the font table through ReadGFonts. Returns
    /// null if the connection string is missing, the connection does not open within the timeout,
    /// or the read throws.
    /// </summary>
    public List<Common.GFonts> ReadFontsFromDb()
    {
        try
        {
            // A missing connection-string object throws here, and the outer catch turns that into
            // a logged null result.
            var rStr = ConnectionString?.GetConnectionString()
                       ?? throw new InvalidOperationException("Connection string is not configured");
            using (var qConn = new MySqlConnection(rStr))
            {
                var connectTask = qConn.OpenAsync();
                // Waits up to CONNECTION_TIMEOUT for OpenAsync. If the wait ends first, the state
                // check below sees a connection that is not Open and returns null.
                connectTask.Wait(CONNECTION_TIMEOUT);
                if (qConn.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "ReadFontsFromDb");
                    return null;
                }

                return ReadGFonts(qConn);
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "ReadFontsFromDb");
            return null;
        }
    }

    /// <summary>
    /// Puts the three text parameters shared by the font INSERT and UPDATE statements on the
    /// command. A null name is stored as "".
    /// </summary>
    private static void AddFontParameters(MySqlCommand cmd, Common.GFonts gFont)
    {
        // The command is shared by all fonts in StoreFonts. Clearing it drops the previous font's
        // @image parameter, so a font with no data does not pick up another font's blob.
        cmd.Parameters.Clear();
        cmd.Parameters.AddWithValue("@fileName", gFont.FileName ?? "");
        cmd.Parameters.AddWithValue("@tscName", gFont.TscName ?? "");
        cmd.Parameters.AddWithValue("@godexName", gFont.GodexName ?? "");
    }

    /// <summary>
    /// Makes sFields' sibling table sGFonts match listFonts, then returns the table as re-read from
    /// the database, or null on any error. The steps run in this order: delete the rows the caller
    /// flagged; delete database rows whose id is not in the list; insert new entries; update
    /// changed ones. With isNewDBase every entry is inserted, whatever its id.
    /// </summary>
    public List<Common.GFonts> StoreFonts(List<Common.GFonts> listFonts, bool isNewDBase)
    {
        try
        {
            var rStr = ConnectionString?.GetConnectionString()
                       ?? throw new InvalidOperationException("Connection string is not configured");
            using (var qConn = new MySqlConnection(rStr))
            {
                var connectTask = qConn.OpenAsync();
                connectTask.Wait(CONNECTION_TIMEOUT);
                if (qConn.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "StoreFonts");
                    return null;
                }

                // The database list is read before any deletion. So it still includes rows deleted
                // by the first loop, and those rows are matched by id in the second loop and not
                // deleted twice.
                var listFontsBase = ReadGFonts(qConn);
                var quEITmp = new MySqlCommand();
                quEITmp.Connection = qConn;

                if (listFonts != null)
                {
                    for (var i = 0; i < listFonts.Count; i++)
                    {
                        // Only entries that already have a database id can be deleted. A flagged
                        // entry with id 0 was never stored, so it is just left out of the later
                        // INSERT only if isNewDBase is false and its id stays 0... in practice it
                        // still has id 0 and is inserted by the later loop.
                        if (listFonts[i].isDeleted && listFonts[i].id > 0)
                        {
                            MySQL_Exec(quEITmp, String.Format("delete FROM sGFonts where id = {0}", listFonts[i].id));
                            // Clearing both flags means the later loop does not update this entry.
                            // With isNewDBase false and id > 0 it is skipped. With isNewDBase true
                            // it is inserted again.
                            listFonts[i].isUpdate = listFonts[i].isDeleted = false;
                        }
                    }
                }

                if (listFontsBase != null)
                {
                    for (var i = 0; i < listFontsBase.Count; i++)
                    {
                        // Every database row starts marked for deletion and is kept only if some
                        // entry in listFonts has the same id. If listFonts is null, every row in
                        // the table is deleted.
                        listFontsBase[i].isDeleted = true;
                        if (listFonts != null)
                        {
                            foreach (var font in listFonts)
                            {
                                if (font.id == listFontsBase[i].id)
                                    listFontsBase[i].isDeleted = false;
                            }
                        }
                        if (listFontsBase[i].isDeleted)
                        {
                            MySQL_Exec(quEITmp, String.Format("delete FROM sGFonts where id = {0}", listFontsBase[i].id));
                            listFontsBase[i].isUpdate = listFontsBase[i].isDeleted = false;
                        }
                    }
                }
                if (listFonts != null)
                {
                    foreach (var gFont in listFonts)
                    {
                        // The non-short-circuit `|` evaluates both operands, which gives the same
                        // result as `||` here. Entries with id 0 are new rows. isNewDBase forces
                        // an insert for every entry, for example when filling an empty database
                        // from a list read elsewhere.
                        if ((gFont.id == 0) | isNewDBase)
                        {
                            AddFontParameters(quEITmp, gFont);
                            // Font data of 10 bytes or fewer is treated as no data, so the
                            // fontData column is left out of the statement. On an UPDATE this
                            // keeps the stored font bytes as they are.
                            if (gFont.fontData != null && gFont.fontData.Length > 10)
                            {
                                quEITmp.CommandText =
                                    String.Format("INSERT INTO sGFonts (fileName,TSC_Name,Godex_Name,isUser,fontData) VALUES (@fileName,@tscName,@godexName,{0},@image)",
                                        gFont.isUser);
                                // isUser is put into the SQL text by string.Format. The font bytes
                                // go in as a typed blob parameter sized to the array.
                                quEITmp.Parameters.Add("@image", MySqlDbType.Blob, gFont.fontData.Length).Value = gFont.fontData;
                            }
                            else
                            {
                                quEITmp.CommandText =
                                    String.Format("INSERT INTO sGFonts (fileName,TSC_Name,Godex_Name,isUser) VALUES (@fileName,@tscName,@godexName,{0})",
                                        gFont.isUser);
                            }
                            quEITmp.ExecuteNonQuery();
                        }
                        else if (gFont.isUpdate)
                        {
                            AddFontParameters(quEITmp, gFont);
                            if (gFont.fontData != null && gFont.fontData.Length > 10)
                            {
                                quEITmp.CommandText = String.Format(
                                    "Update sGFonts  set fileName = @fileName,TSC_Name = @tscName,Godex_Name=@godexName,isUser = {0},fontData =@image  where id = {1}",
                                    gFont.isUser, gFont.id);
                                quEITmp.Parameters.Add("@image", MySqlDbType.Blob, gFont.fontData.Length).Value = gFont.fontData;
                            }
                            else
                            {
                                quEITmp.CommandText = String.Format("Update sGFonts  set fileName = @fileName,TSC_Name = @tscName,Godex_Name=@godexName,isUser = {0}  where id = {1}",
                                    gFont.isUser, gFont.id);
                            }
                            quEITmp.ExecuteNonQuery();
                        }
                    }
                }
                // Returns the table as it now stands, so the caller gets the ids the database
                // assigned to newly inserted fonts.
                return ReadGFonts(qConn);
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "StoreFonts");
            return null;
        }
    }

    #endregion

    #region GetCriptoStatistic

    /// <summary>
    /// Counts codes in sCripto with uuid = 0, optionally limited by a GTIN pattern and an order.
    /// The counts are All, Used, Checked, Free and ToUpload, and are returned as a CriptoStatistic.
    /// Returns null if the connection cannot be opened or the query fails.
    /// </summary>
    public Common.CriptoStatistic? GetCriptoStatistic(string GTIN, long OrderId)
    {
        try
        {
            var rStr = ConnectionString?.GetConnectionString()
                       ?? throw new InvalidOperationException("Connection string is not configured");
            using (var qConn = new MySqlConnection(rStr))
            {
                var connectTask = qConn.OpenAsync();
                connectTask.Wait(CONNECTION_TIMEOUT);
                if (qConn.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "GetCriptoStatistic");
                    return null;
                }

                var sqOrderSelect = "";
                // With an order id, codes tied to that order and codes with orderId 0 are both
                // counted. Zero or a negative id counts codes for every order.
                if (OrderId > 0)
                {
                    sqOrderSelect = String.Format(" and (orderId=0 or orderid = {0})", OrderId);
                }

                // A code with CodeLife NULL or 0 never expires. Otherwise it is valid until
                // CodeDate plus CodeLife days: a code dated 10 days ago with CodeLife 7 is
                // excluded, and one with CodeLife 14 is counted. The filter is added to the Free
                // count only.
                var sExpDateQuery = " and (ifnull(CodeLife, 0) = 0 or DATE_ADD(CodeDate, INTERVAL CodeLife DAY) >= NOW())";

                // One round trip: five SELECTs joined by UNION, each returning a count and a fixed
                // label. The rows cannot merge with each other, because the labels differ. An
                // empty GTIN drops the GTIN condition. Any other value, including null, uses `GTIN
                // like @gtin`, so SQL wildcards in it are honoured.
                var quGetCodesInfo = new MySqlCommand(
                    GTIN == ""
                        ? string.Format("select count(id), 'All'  from sCripto where uuid=0 {0} union select count(id), 'Used'  from sCripto where uuid=0  and isUsed = 1 {0} union select count(id), 'Checked'  from sCripto where uuid=0  and  isCheck = 1  {0} union select count(id), 'Free'  from sCripto where uuid=0  and  isUsed = 0 and isCheck = 0 and isEnable = 1 {2} {0} union select count(id), 'ToUpload'  from sCripto where uuid=0  and  isUsed = 1 and isCheck = 1 and isEnable = 1 and isSend = 0  {0}", sqOrderSelect, GTIN, sExpDateQuery)
                        : string.Format("select count(id), 'All'  from sCripto where uuid=0  and  GTIN like @gtin {0} union select count(id), 'Used'  from sCripto where uuid=0  and  GTIN like @gtin and isUsed = 1  {0} union select count(id), 'Checked'  from sCripto where uuid=0  and  GTIN like @gtin and isCheck = 1  {0} union select count(id), 'Free'  from sCripto where uuid=0  and  GTIN like @gtin and isUsed = 0 and isCheck = 0 and isEnable = 1 {1} {0} union select count(id), 'ToUpload'  from sCripto where uuid=0  and  GTIN like @gtin and isUsed = 1 and isCheck = 1 and isEnable = 1 and isSend = 0  {0}", sqOrderSelect, sExpDateQuery),
                    qConn
                );
                // The parameter is added in both cases. Without a placeholder in the text it is
                // simply not used. A null GTIN is sent as "", which makes LIKE match only empty
                // GTINs.
                quGetCodesInfo.Parameters.AddWithValue("@gtin", GTIN ?? "");

                var cInfo = new Common.CriptoStatistic();
                using (var sqlReader = quGetCodesInfo.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        var fieldTypeName = sqlReader.GetDataTypeName(0).ToUpper();
                        // count() comes back as a 64-bit number. It goes through GetValueLong and
                        // is then narrowed to int for the statistic fields.
                        var cnt = (int)GetValueLong(sqlReader.GetValue(0), fieldTypeName);
                        var kode = ((string)sqlReader.GetValue(1)).ToUpper();
                        try
                        {
                            // Each row is matched by its label column, not by its position, so the
                            // order of the UNION results does not matter. A label missing from the
                            // result leaves that count at the value new CriptoStatistic() gave it.
                            switch (kode)
                            {
                                case "ALL":
                                    cInfo.All = cnt;
                                    break;
                                case "FREE":
                                    cInfo.Free = cnt;
                                    break;
                                case "CHECKED":
                                    cInfo.Checked = cnt;
                                    break;
                                case "USED":
                                    cInfo.Used = cnt;
                                    break;
                                case "TOUPLOAD":
                                    cInfo.NeedToUpload = cnt;
                                    break;
                            }
                        }
                        catch (Exception exception)
                        {
                            Logging.LogSqlCatch(exception, "GetCriptoStatistic, field = " + kode);
                        }
                    }
                }
                // The connection is disposed when this return leaves the `using` block; the
                // statistic object does not depend on it.
                return cInfo;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "GetCriptoStatistic");
            return null;
        }
    }

    #endregion

    /// <summary>
    /// Fills mDBaseInfo.orders and mDBaseInfo.lines over one new connection, with no order or line
    /// filter. isOnlyOpened limits the orders to those not closed. Returns true only when the order
    /// list was read. A failed line read still leaves lines as an empty list.
    /// </summary>
    public bool ReadOrders(ref DataBaseClass mDBaseInfo, bool isOnlyOpened)
    {
        try
        {
            var rStr = ConnectionString?.GetConnectionString()
                       ?? throw new InvalidOperationException("Connection string is not configured");

            using (var qConn = new MySqlConnection(rStr))
            {
                var connectTask = qConn.OpenAsync();
                connectTask.Wait(CONNECTION_TIMEOUT);
                if (qConn.State != ConnectionState.Open)
                {
                    Logging.LogSqlCatch("Connection error,", "ReadOrders");
                    return false;
                }

                // Ids 0 and 0 mean no order filter and no line filter, so every order is loaded,
                // subject only to isOnlyOpened.
                mDBaseInfo.orders = ReadOrders(qConn, 0, 0, isOnlyOpened);
                // ReadLineData returns null on error. It is replaced by an empty list, so callers
                // can enumerate lines without a null check.
                mDBaseInfo.lines = ReadLineData(qConn, 0) ?? new List<LineInfoClass>();
                return mDBaseInfo.orders != null;
            }
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "ReadOrders");
            return false;
        }
    }
    /// <summary>
    /// Reads sOrders rows into OrderClass objects, ordered by id. OrderId &gt; 0 selects one order.
    /// LineId &gt; 0 keeps orders of that line plus orders with LineId 0. Returns null when the
    /// query fails. A single column that fails to convert is logged and left at its default.
    /// </summary>
    private static List<OrderClass> ReadOrders(MySqlConnection sqConnection, int OrderId, int LineId, bool isOnlyOpened)
    {
        try
        {
            // This fragment starts with "and", so it can only follow an existing WHERE clause. The
            // branch with no filters builds its own "where isClosed = 0" instead.
            var sqIsOnlyOpenedOrders = isOnlyOpened ? " and isClosed = 0 " : "";
            string qString;
            // The four query shapes cover every combination of order filter and line filter. For
            // example, OrderId 7 and LineId 2 gives "ID = 7 and (LineId=0 or LineId=2)".
            if (LineId > 0)
            {
                qString = OrderId > 0
                    ? String.Format("SELECT * FROM sOrders where  ID = {0} and (LineId=0 or LineId={1}) {2} order by id", OrderId, LineId, sqIsOnlyOpenedOrders)
                    : String.Format("SELECT * FROM sOrders where  (LineId=0 or LineId={0}) {1} order by id", LineId, sqIsOnlyOpenedOrders);
            }
            else
            {
                qString = OrderId > 0
                    ? String.Format("SELECT * FROM sOrders where  ID = {0}  {1} order by id", OrderId, sqIsOnlyOpenedOrders)
                    : String.Format("SELECT * FROM sOrders   {1} order by id", LineId, isOnlyOpened ? "where isClosed = 0 " : "");
            }

            var Q_Orders = new MySqlCommand(qString, sqConnection);
            var orders = new List<OrderClass>();
            // Every row produces one order. Columns are matched by upper-cased name, and columns
            // with no case in the switch are ignored.
            using (var sqlReader = Q_Orders.ExecuteReader())
            {
                var fieldCnt = sqlReader.FieldCount;
                while (sqlReader.Read())
                {
                    var orderTmp = new OrderClass(0);
                    for (var i = 0; i < fieldCnt; i++)
                    {
                        var fieldTypeName = sqlReader.GetDataTypeName(i).ToUpper();
                        var rValue = sqlReader.GetValue(i);
                        var rKey = sqlReader.GetName(i).ToUpper();
                        try
                        {
                            switch (rKey)
                            {
                                case "ID":
                                    orderTmp.ID = GetValueLong(rValue, fieldTypeName);
                                    break;
                                case "UNIQUEID":
                                    orderTmp.UniqueId = GetValueGuid(rValue, fieldTypeName);
                                    break;
                                case "ORDERNUM":
                                    orderTmp.OrderNum = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ORDERGTIN":
                                    orderTmp.OrderGTIN = rValue == DBNull.Value ? "" : (string)rValue;
                                    break;
                                case "ISUSE":
                                    orderTmp.isUse = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ORDERNAME":
                                    orderTmp.OrderName = GetValueString(rValue);
                                    break;
                                case "PRODUCTION":
                                    orderTmp.ProductionId = GetValueLong(rValue, fieldTypeName);
                                    break;
                                case "PRODUUID":
                                    orderTmp.ProdUUId = GetValueGuid(rValue, fieldTypeName);
                                    break;
                                case "SHILDID":
                                    orderTmp.ShildId = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "SHILDRESUMEID":
                                    orderTmp.ShildResumeId = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "SHILDPALLETTID":
                                    orderTmp.ShildPallettId = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "WEIGTHTOTAL":
                                    orderTmp.WeightTotal = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "WEIGTHCURRENT":
                                    orderTmp.WeightCurrent = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "WEIGTHBOX":
                                    orderTmp.WeightBox = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "WEIGHTBOXMAX":
                                    orderTmp.WeightBoxMax = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "INWORK":
                                    orderTmp.inWork = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ISPRINT":
                                    orderTmp.isPrint = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ISCLOSED":
                                    orderTmp.isClosed = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ISUSESCALE":
                                    orderTmp.isUseScale = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ISUSEPRINTERLOCAL":
                                    orderTmp.isUsePrinterLocal = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ISUSECAMERA":
                                    orderTmp.isUseCamera = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ITEMSINBOX":
                                    orderTmp.ItemsInBox = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ITEMSCOUNT":
                                    orderTmp.ItemsCount = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "BOXCOUNT":
                                    orderTmp.BoxCount = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "BOXTOTAL":
                                    orderTmp.BoxTotal = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "BOXINPALLETT":
                                    orderTmp.BoxInPalett = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "LINEID":
                                    orderTmp.LineID = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "LISTLINES":
                                    orderTmp.ListLines = GetValueString(rValue);
                                    break;
                                case "ORDERDATE":
                                    // A direct cast is used, so a NULL order date throws. The
                                    // per-column catch logs that, leaving OrderDateDT and
                                    // OrderDate at their defaults for that order.
                                    orderTmp.OrderDateDT = (DateTime)rValue;
                                    orderTmp.OrderDate = orderTmp.OrderDateDT.ToShortDateString();
                                    break;
                                case "ISUSEORDERDATE":
                                    orderTmp.isUseOrderDate = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "CUSTOMER":
                                    orderTmp.Customer = GetValueString(rValue);
                                    break;
                                case "SERIAL":
                                    orderTmp.Serial = GetValueString(rValue);
                                    break;
                                case "FIELD1":
                                    orderTmp.OrderField1 = GetValueString(rValue);
                                    break;
                                case "FIELD2":
                                    orderTmp.OrderField2 = GetValueString(rValue);
                                    break;
                                case "FIELD3":
                                    orderTmp.OrderField3 = GetValueString(rValue);
                                    break;
                                case "FIELD4":
                                    orderTmp.OrderField4 = GetValueString(rValue);
                                    break;
                                case "FIELD5":
                                    orderTmp.OrderField5 = GetValueString(rValue);
                                    break;
                                case "FIELD6":
                                    orderTmp.OrderField6 = GetValueString(rValue);
                                    break;
                                case "FIELD7":
                                    orderTmp.OrderField7 = GetValueString(rValue);
                                    break;
                                case "FIELD8":
                                    orderTmp.OrderField8 = GetValueString(rValue);
                                    break;
                                case "FIELD9":
                                    orderTmp.OrderField9 = GetValueString(rValue);
                                    break;
                                case "FIELD10":
                                    orderTmp.OrderField10 = GetValueString(rValue);
                                    break;
                                case "BATCH":
                                    orderTmp.Batch = GetValueString(rValue);
                                    break;
                                case "CUSTOMEAN13":
                                    orderTmp.CustomEAN13 = GetValueString(rValue);
                                    break;
                                case "CUSTOMEAN128":
                                    orderTmp.CustomEAN128 = GetValueString(rValue);
                                    break;
                                case "CUSTOMITF14":
                                    orderTmp.CustomITF14 = GetValueString(rValue);
                                    break;
                                case "WEIGHTPALLETT":
                                    orderTmp.WeightPallett = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "ITEMSPALLETTCOUNT":
                                    orderTmp.ItemsPalettCount = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "PALLETTCOUNT":
                                    orderTmp.PalettCount = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "BOXPALLETTCOUNT":
                                    orderTmp.BoxPallettCount = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "STORLIFE":
                                    orderTmp.StorLife = GetValueInt(rValue, fieldTypeName);
                                    break;
                            }
                        }
                        catch (Exception exception)
                        {
                            Logging.LogSqlCatch(exception, "ReadOrders, field = " + rKey);
                        }
                    }
                    // The order is added even when some of its columns failed to convert, so the
                    // list has one entry per row.
                    orders.Add(orderTmp);
                }
            }

            return orders;
        }
        catch (Exception ex)
        {
            Logging.LogSqlCatch(ex, "ReadOrders");
        }
        return null;
    }
    /// <summary>
    /// Reads rows of sLines into LineInfoClass objects: a single line when lineID is not 0, and all
    /// lines when it is 0. Returns an empty list when nothing matches and null when the query
    /// fails. Each object is built with lineID, so in the all-lines case it starts from 0 until the
    /// LINEID column sets it.
    /// </summary>
    public static List<LineInfoClass>? ReadLineData(MySqlConnection sqConnection, int lineID)
    {
        var list = new List<LineInfoClass>();
        try
        {
            var quLineQ = new MySqlCommand(lineID != 0 ?
                String.Format("select * from sLines where LineID={0}", lineID) :
                String.Format("select * from sLines"), sqConnection);
            using (var sqlReader = quLineQ.ExecuteReader())
            {
                var fieldCnt = sqlReader.FieldCount;
                while (sqlReader.Read())
                {
                    var lineInfo = new LineInfoClass(lineID);
                    for (var i = 0; i < fieldCnt; i++)
                    {
                        var fieldTypeName = sqlReader.GetDataTypeName(i).ToUpper();
                        var rValue = sqlReader.GetValue(i);
                        var rKey = sqlReader.GetName(i).ToUpper();
                        try
                        {
                            switch (rKey)
                            {
                                case "ID":
                                    lineInfo.ID = GetValueLong(rValue, fieldTypeName);
                                    break;
                                case "LINEID":
                                    lineInfo.LineId = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "INWORK":
                                    lineInfo.inWork = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "LINESTATUS":
                                    lineInfo.LineStatus = GetValueString(rValue);
                                    break;
                                case "CURRENTORDERID":
                                    lineInfo.CurrentOrderId = GetValueLong(rValue, fieldTypeName);
                                    break;
                                case "CURRENTBOXID":
                                    lineInfo.CurrentBoxId = GetValueLong(rValue, fieldTypeName);
                                    break;
                                case "CURRENTPALLETT":
                                    lineInfo.CurrentPallettId = GetValueLong(rValue, fieldTypeName);
                                    break;
                                case "CURRENTBOXCNT":
                                    lineInfo.CurrentBoxCnt = GetValueInt(rValue, fieldTypeName);
                                    break;
                                // This column and CURRENTPALLETT both write CurrentPallettId. When
                                // both are present, the one that comes later in the result set's
                                // column order sets the final value.
                                case "CURRENTPALLETTID":
                                    lineInfo.CurrentPallettId = GetValueLong(rValue, fieldTypeName);
                                    break;
                                case "CURRENTPALLETTCNT":
                                    lineInfo.CurrentPallettCnt = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "CURRENTSTAFFID":
                                    lineInfo.CurrentStaffId = GetValueLong(rValue, fieldTypeName);
                                    break;
                                case "CURRENTWEIGHT":
                                    lineInfo.CurrentWeight = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "CURRENTITEMSCNT":
                                    lineInfo.CurrentItemsCnt = GetValueInt(rValue, fieldTypeName);
                                    break;
                                case "LINEINFO":
                                    lineInfo.LineInfo = GetValueString(rValue);
                                    break;
                                case "IP_ADDRESS":
                                    lineInfo.IP_Address = GetValueString(rValue);
                                    break;
                                case "TYPEDB":
                                    lineInfo.TypeDB = GetValueString(rValue);
                                    break;
                                case "DBASE":
                                    lineInfo.DBase = GetValueString(rValue);
                                    break;
                                case "LOGIN":
                                    lineInfo.Login = GetValueString(rValue);
                                    break;
                                case "PWD":
                                    lineInfo.Pwd = GetValueString(rValue);
                                    break;
                            }
                        }
                        catch (Exception exception)
                        {
                            Logging.LogSqlCatch(exception, "ReadLineData, field = " + rKey);
                        }
                    }
                    list.Add(lineInfo);
                }
            }

            // Returning inside the try lets the `using` close the reader first. The catch below
            // logs the error and makes the method return null instead of a partial list.
            return list;
        }
        catch (Exception exception)
        {
            Logging.LogSqlCatch(exception, "ReadLineData");
        }
        return null;
    }
}
