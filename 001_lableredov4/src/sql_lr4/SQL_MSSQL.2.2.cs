using System;
using lable_redo_v4;
using Microsoft.Data.SqlClient;
using System.IO;
using lable_redo_v4.Views;
using Common;
using System.Collections.Generic;
using System.Net;
using System.Data;
using Avalonia.Threading;

namespace sql_lr4
{
    internal partial class SQL_MSSQL
    {
        /// <summary>
        /// Returns 0 when the structure is old and needs an upgrade (version 4, or 5 below revision
        /// 32). Returns 1 when no upgrade is needed. Returns -1 on a connection error, an
        /// unreadable version or an exception.
        /// </summary>
        public int CheckVersion()
        {
            int version, revision;
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    // Wait gives up after CONNECTION_TIMEOUT without cancelling the open. The
                    // State check below decides, not the return value of Wait.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "TestDataBase");
                        return -1;
                    }
                    if (GetVersion(sqConnection, out version, out revision))
                    {
                        if ((version == 4) || ((version == 5) && (revision < 32)))
                        {
                            return 0;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: CheckVersion");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Checks the structure without the forced flag. The products reset result is ignored.
        /// </summary>
        public bool CheckDB()
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "TestDataBase");
                        return false;
                    }
                    bool isResetProducts;
                    if (!CreateOrTestDB(sqConnection, false, out isResetProducts))
                    {
                        Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.","Ошибка БД");
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: isDBChanged");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Order matters: printers, then products, then label layouts, then fields. New layouts
        /// must get their ids before their new fields are queued with that id as ShildID.
        /// </summary>
        public bool StoreData(ref DataBaseClass mShild, bool isForcedUpdate)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "StoreData");
                        return false;
                    }
                    int version, revision;
                    if (GetVersion(sqConnection, out version, out revision))
                    {
                        if ((version == 4) || ((version == 5) && (revision < 32)))
                        {
                            // An old structure (version 4, or 5 below revision 32) is upgraded
                            // only when isForcedUpdate is set. Otherwise nothing is stored.
                            if (!isForcedUpdate) return false;
                            bool isResetProducts;
                            if (!CreateOrTestDB(sqConnection, true, out isResetProducts))
                            {
                                // StoreData may run off the UI thread, so message boxes are posted
                                // to the UI dispatcher.
                                Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                Common_Class.MessageBoxShow(mParent, "Ошибка создания структуры БД.", "Ошибка БД");
                                }); 
                                return false;
                            }
                            // The shown version 5.32 is the target that CreateOrTestDB upgrades
                            // to. It is not read back from the database.
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                Common_Class.MessageBoxShow(mParent, string.Format("Структура БД обновлена до версии {0}.{1}.",5,32),"Обновление БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Success);
                            });
                            GetVersion(sqConnection, out version, out revision);
                            Version = string.Format("V{0}.{1}", version, revision);
                        }
                    }
                    else
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            Common_Class.MessageBoxShow(mParent,"Ошибка БД", "Ошибка БД");
                        });
                        return false;
                    }
                    for (int i = 0; i < mShild.printer.Count; i++)
                    {
                            mShild.printer[i].isUpdate = false;
                            // An id of 0 marks an entry not yet stored. If a stored printer has
                            // the same Name, the entry takes over its id and is rewritten instead
                            // of inserted. With duplicate names the last match wins.
                            if (mShild.printer[i].id == 0)
                            {
                                foreach (PrinterClass pr in mShildRestored.printer)
                                {
                                    if (mShild.printer[i].Name == pr.Name)
                                    {
                                        mShild.printer[i].id = pr.id;
                                        mShild.printer[i].isUpdate = true;
                                    }
                                }
                            }
                            else
                            {
                                foreach (PrinterClass pr in mShildRestored.printer)
                                {
                                    if (mShild.printer[i].id == pr.id)
                                    {
                                        // Only entries that differ from their last loaded copy are
                                        // marked for update.
                                        mShild.printer[i].isUpdate = !mShild.printer[i].Compare(pr);
                                    }
                                }
                            }
                        // A deleted entry with id 0 is still sent to PrinterDelete. No row has id
                        // 0, so nothing is removed.
                        if (mShild.printer[i].isDeleted) PrinterDelete(mParent, mShild.printer[i].id, sqConnection);
                    }
                    // Rows present at the last load but missing from the edited list are removed
                    // from the database too.
                    foreach (PrinterClass pr in mShildRestored.printer)
                    {
                        if (pr.GetIdIndex(mShild.printer) < 0) PrinterDelete(mParent, pr.id, sqConnection);
                    }
                    for (int i = 0; i < mShild.printer.Count; i++)
                    {
                        if (mShild.printer[i].id > 0)
                        {
                            if (mShild.printer[i].isUpdate) PrinterUpdate(mParent, mShild.printer[i], sqConnection);
                        }
                        else
                        {
                            // New entries flagged as deleted are never inserted. They only get an
                            // id through a name match.
                            if (!mShild.printer[i].isDeleted)
                            {
                                mShild.printer[i].id = PrinterInsert(mParent, mShild.printer[i], sqConnection);
                                if (mShild.printer[i].id < 0)
                                {
                                    // A failed insert returns -1. The id is reset to 0 so the
                                    // entry still counts as new, and the store stops.
                                    mShild.printer[i].id = 0;
                                    return false;
                                }
                            }
                        }
                    }
                    for (int i = 0; i < mShild.productions.Count; i++)
                    {
                        mShild.productions[i].isUpdate = false;
                            if (mShild.productions[i].ID == 0)
                            {
                                foreach (ProductionClass pr in mShildRestored.productions)
                                {
                                    if (mShild.productions[i].Name == pr.Name)
                                    {
                                        mShild.productions[i].ID = pr.ID;
                                        mShild.productions[i].isUpdate = true;
                                    }
                                }
                            }
                            else
                            {
                                foreach (ProductionClass pr in mShildRestored.productions)
                                {
                                    if (mShild.productions[i].ID == pr.ID)
                                    {
                                        mShild.productions[i].isUpdate = !mShild.productions[i].Compare(pr);
                                    }
                                }
                            }
                        if (mShild.productions[i].isDeleted) ProductionDelete(mParent, mShild.productions[i].ID, sqConnection);
                    }
                    foreach (ProductionClass pr in mShildRestored.productions)
                    {
                        if (pr.GetIdIndex(mShild.productions) < 0) ProductionDelete(mParent, pr.ID, sqConnection);
                    }
                    for (int i = 0; i < mShild.productions.Count; i++)
                    {
                        if (mShild.productions[i].ID > 0)
                        {
                            if (mShild.productions[i].isUpdate) ProductionUpdate(mParent, mShild.productions[i], sqConnection,false);
                        }
                        else
                        {
                            if (!mShild.productions[i].isDeleted)
                            {
                                mShild.productions[i].ID = ProductionInsert(mParent, mShild.productions[i], sqConnection, false);
                                if (mShild.productions[i].ID < 0)
                                {
                                    mShild.productions[i].ID = 0;
                                    return false;
                                }
                            }
                        }
                    }
                    for (int i = 0; i < mShild.shild.Count; i++)
                    {
                            mShild.shild[i].isUpdate = false;
                            if (mShild.shild[i].id == 0)
                            {
                                foreach (ShildClass sh in mShildRestored.shild)
                                {
                                    if (mShild.shild[i].shildName == sh.shildName)
                                    {
                                        mShild.shild[i].id = sh.id;
                                        mShild.shild[i].isUpdate = true;
                                    }
                                }
                            }
                            else
                            {
                                foreach (ShildClass sh in mShildRestored.shild)
                                {
                                    if (mShild.shild[i].id == sh.id)
                                    {
                                        mShild.shild[i].isUpdate = !mShild.shild[i].Compare(sh);
                                    }
                                }
                            }
                        if (mShild.shild[i].isDeleted) ShildDelete(mParent, mShild.shild[i].id, sqConnection);
                    }
                    foreach (ShildClass sh in mShildRestored.shild)
                    {
                        if (sh.GetIdIndex(mShild.shild) < 0) ShildDelete(mParent, sh.id, sqConnection);
                    }
                    for (int i = 0; i < mShild.shild.Count; i++)
                    {
                        if (mShild.shild[i].id > 0)
                        {
                            if (mShild.shild[i].isUpdate) ShildUpdate(mParent, mShild.shild[i], sqConnection,false);
                        }
                        else
                        {
                            if (!mShild.shild[i].isDeleted)
                            {
                                mShild.shild[i].id = ShildInsert(mParent, mShild.shild[i], sqConnection,false);
                                if (mShild.shild[i].id < 0)
                                {
                                    mShild.shild[i].id = 0;
                                    return false;
                                }
                                // Fields of a freshly inserted layout get the new layout id as
                                // ShildID. They are then added to the global field list so the
                                // field pass below inserts them. Only fields with both id and
                                // ShildID at 0 are taken, so fields that are already linked are
                                // not duplicated.
                                if (mShild.shild[i].Fields.Count > 0)
                                {
                                    foreach (FieldClass fd in mShild.shild[i].Fields)
                                    {
                                        if ((fd.id == 0) && (fd.ShildID == 0))
                                        {
                                            fd.ShildID = mShild.shild[i].id;
                                            mShild.fields.Add(fd);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    for (int i = 0; i < mShild.fields.Count; i++)
                    {
                        mShild.fields[i].isUpdate = false;
                        // New fields (id 0) are not matched by name, unlike printers, products and
                        // layouts. They are always inserted.
                        if ((mShild.fields[i].id != 0))
                        {
                            foreach (FieldClass fd in mShildRestored.fields)
                            {
                                if (mShild.fields[i].id == fd.id)
                                {
                                    mShild.fields[i].isUpdate = !mShild.fields[i].Compare(fd);
                                    // The image is compared separately, so an image row is
                                    // rewritten only when the picture changed and not for every
                                    // field edit.
                                    mShild.fields[i].isImageUpdate = !mShild.fields[i].CompareImage(fd);
                                }
                            }
                        }
                        if (mShild.fields[i].isDeleted)
                        {
                            // An image field keeps its image row id in Addin. The image row is
                            // removed before the field that points to it.
                            if ((mShild.fields[i].fType == FieldTypes.Image)&&(mShild.fields[i].Addin > 0))
                            {
                                ImageDelete(mShild.fields[i].Addin, sqConnection);
                            }
                            FieldDelete(mParent, mShild.fields[i].id, sqConnection);
                        }
                    }
                    foreach (FieldClass fd in mShildRestored.fields)
                    {
                        if (fd.GetIdIndex(mShild.fields) < 0)
                        {
                            if ((fd.fType == FieldTypes.Image) && (fd.Addin > 0))
                            {
                                ImageDelete(fd.Addin, sqConnection);
                            }
                            FieldDelete(mParent, fd.id, sqConnection);
                        }
                    }
                    for (int i = 0; i < mShild.fields.Count; i++)
                    {
                        if (mShild.fields[i].id > 0)
                        {
                            if (mShild.fields[i].isUpdate)
                            {
                                if (mShild.fields[i].fType == FieldTypes.Image)
                                {
                                    // A field with no image row yet (Addin 0) gets a new image row
                                    // when it has both a name and data.
                                    if ((mShild.fields[i].Addin > 0) && (mShild.fields[i].isImageUpdate))
                                    {
                                        ImageUpdate(mParent, sqConnection, mShild.fields[i].imageName, mShild.fields[i].image,mShild.fields[i].ImageUUID,mShild.fields[i].Addin);
                                    }
                                    else
                                    {
                                        if ((mShild.fields[i].imageName!="")&&(mShild.fields[i].image!=null))
                                        {
                                            // The new image id is stored in Addin before
                                            // FieldUpdate, so the field row points to it.
                                            // ImageInsert returns a long, and the cast to int
                                            // keeps only the low 32 bits.
                                            mShild.fields[i].Addin = (int)ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                                        }
                                    }
                                }
                                FieldUpdate(mParent, mShild.fields[i], sqConnection,false);
                            }
                        }
                        else
                        {
                            if (!mShild.fields[i].isDeleted)
                            {
                                // For new image fields the image is inserted first, so FieldInsert
                                // can save the image id in Addin.
                                if ((mShild.fields[i].fType == FieldTypes.Image) && (mShild.fields[i].imageName != "") && (mShild.fields[i].image != null))
                                {
                                    mShild.fields[i].Addin = (int)ImageInsert(mParent, sqConnection, mShild.fields[i].imageName, Guid.Empty, mShild.fields[i].image);
                                }
                                mShild.fields[i].id = FieldInsert(mParent, mShild.fields[i], sqConnection,false);
                                if (mShild.fields[i].id < 0)
                                {
                                    mShild.fields[i].id = 0;
                                    return false;
                                }
                            }
                        }
                    }
                    // Runs after all rows are written, so every stored record takes part in the
                    // UUID update.
                    if (!this.UpdateAllUUIDs(false))
                    {
                        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            Common_Class.MessageBoxShow(mParent, "Ошибка обновления UUID (1)");
                        });
                        ConsoleOut.WriteLine("Ошибка обновления UUID (1)");
                        Common.Logging.LogSqlCatch("Ошибка обновления UUID (1)", "MSSQL: StoreData");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: StoreData");
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Common_Class.MessageBoxShow(mParent, e.Message);
                });
                return false;
            }
            // The snapshot is refreshed only after a full success. After an early return, the next
            // call compares against the older state again.
            mShildRestored = DataBaseClass.Copy(mShild);
            return true;
        }

        /// <summary>
        /// Fills the orders and lines of the given object in place. Lines fall back to an empty
        /// list, but a null order list makes the call return false.
        /// </summary>
        public bool ReadOrders(ref DataBaseClass mDBaseInfo,bool isOnlyOpened)
        {
            DataBaseClass mTemp = new DataBaseClass();
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "ReadOrders");
                        return false;
                    }
                    mDBaseInfo.orders = this.ReadOrders(sqConnection, 0,0, isOnlyOpened);
                    mDBaseInfo.lines = this.ReadLineData(sqConnection, 0);
                    if (mDBaseInfo.lines == null) mDBaseInfo.lines = new List<LineInfoClass>();
                    return mDBaseInfo.orders != null;
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: ReadOrders");
                return false;
            }
        }

        /// <summary>
        /// An ID of 0 or below means a new order, which is inserted. Otherwise the order is
        /// updated. Returns -1 on a connection error or exception, otherwise the result of
        /// OrderUpdate or OrderInsert.
        /// </summary>
        public long UpdateOrders(OrderClass mOrder,bool isUpdateUuids)
        {
            DataBaseClass mTemp = new DataBaseClass();
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "UpdateOrders");
                        return -1;
                    }
                    if (mOrder.ID > 0)
                    {
                        return this.OrderUpdate(mParent, mOrder, sqConnection,isUpdateUuids);
                    }
                    else
                    {
                        return this.OrderInsert(mParent, mOrder, sqConnection, isUpdateUuids);
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: UpdateOrders");
                return -1;
            }
        }

        public bool DeleteOrder(long OrderId,bool isDeleteResults)
        {
            DataBaseClass mTemp = new DataBaseClass();
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "DeleteOrder");
                        return false;
                    }
                    // An OrderId of 0 or below is ignored and returns false. Results are removed
                    // only on request, after the order row itself.
                    if (OrderId > 0)
                    {
                        this.OrderDelete(mParent, OrderId, sqConnection);
                        if (isDeleteResults)
                        {
                            this.OrderDeleteResults(mParent, OrderId, sqConnection);
                        }
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: DeleteOrder");
            }
            return false;
        }

        public List<LineInfoClass> ReadLines()
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(ConnectionString.GetConnectionString()))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        Common.Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "ReadLines");
                        return null;
                    }
                    return this.ReadLineData(sqConnection, 0);
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: ReadLines");
                return null;
            }
        }

        /// <summary>
        /// Loads the whole setup and keeps a copy in mShildRestored as the base for the next
        /// StoreData sync. On failure it returns null and leaves the previous snapshot in place.
        /// </summary>
        public DataBaseClass RestoreData(out string ErrMessage)
        {
            // mLocCode records the last step reached, so the log shows where an exception
            // happened.
            int mLocCode = 0;
            ErrMessage = "";
            try
            {
                DataBaseClass db = new DataBaseClass();
                mLocCode = 11;
                string mConnectString = ConnectionString.GetConnectionString();
                mLocCode = 12;
                using (SqlConnection sqConnection = new SqlConnection(mConnectString))
                {
                    // Sets TLS 1.2 for the whole process, not just for this connection.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        ErrMessage = "Ошибка соединения";
                        Common.Logging.LogSqlCatch(string.Format("Connection error MSSQL: {0}", ConnectionString.GetConnectionLog()), "RestoreData");
                        return null;
                    }
                    mLocCode = 1;
                    int version, revision;
                    this.GetVersion(sqConnection, out version, out revision);
                    Version = string.Format("V{0}.{1}", version, revision);
                    this.GetServerVersion(sqConnection, out version, out revision);
                    SQLVersion = string.Format("V{0}.{1}", version, revision);
                    mLocCode = 2;
                    db.printer = ReadPrinters(sqConnection);
                    db.productions = this.ReadProduction(sqConnection);
                    db.shild = this.ReadShilds(sqConnection);
                    db.fields = this.ReadFields(sqConnection);
                    db.gfonts = this.ReadGFonts(sqConnection);
                    mLocCode = 3;
                    // When the database has no fonts, the built-in font list is used instead.
                    if ((db.gfonts == null) || (db.gfonts.Count == 0))
                    {
                        db.gfonts = new List<GFonts>();
                        GFonts.LoadFonts(ref db.gfonts);
                    }
                    mLocCode = 4;
                    // Runs after the fonts are settled, so every field can be linked to a font in
                    // the final list.
                    GFonts.FillGogexIndex(ref db.fields, db.gfonts);
                }
                mShildRestored = (db!=null)?DataBaseClass.Copy(db):null;
                return db;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e,"RestoreData "+mLocCode.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads a binary column in 2048-byte chunks until GetBytes returns 0. Returns null when
        /// reading fails. A NULL or empty value gives an empty array.
        /// </summary>
        private static byte[] GetBytes(SqlDataReader reader, int index,string Location)
        {

            byte[] buffer = new byte[2048]; // Размер буфера можно изменить
            long bytesRead;
            long fieldOffset = 0;
            using (MemoryStream stream = new MemoryStream())
            {
                try
                {
                    while ((bytesRead = reader.GetBytes(index, fieldOffset, buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, (int)bytesRead);
                        fieldOffset += bytesRead;
                    }
                    return stream.ToArray();
                }
                catch (Exception e)
                {
                    Common.Logging.LogSqlCatch(e, "MSSQL: GetBytes from "+Location);
                }
                finally
                {
                    if (stream != null) stream.Dispose();
                }
            }
            return null;
        }

        public static DB_Version_Class ReadVersion(SqlConnection sqConnection)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(string.Format("SELECT * FROM sVer"), sqConnection);
                using (SqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    int colCount = sqlReader.FieldCount;
                    // Only the first row of sVer is used. With no rows the result is null.
                    if (sqlReader.Read())
                    {
                        DB_Version_Class sv = new DB_Version_Class();
                        for (int i = 0; i < colCount; i++)
                        {
                            string fldType = sqlReader.GetDataTypeName(i).ToUpper();
                            object o = sqlReader.GetValue(i);
                            string fldName = sqlReader.GetName(i).ToUpper();
                            try
                            {
                                // Columns are matched by upper-cased name, so extra or reordered
                                // columns in the table are ignored.
                                switch (fldName)
                                {
                                    case ("ID"):
                                        {
                                            sv.ID = GetValueLong(o, fldType);
                                            break;
                                        }
                                    case ("VERSION"):
                                        {
                                            sv.Version = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("REVISION"):
                                        {
                                            sv.Revision = GetValueInt(o, fldType);
                                            break;
                                        }
                                }
                            }
                            catch (Exception e)
                            {
                                Common.Logging.LogSqlCatch(e, "MSSQL: ReadVersion get version");
                            }
                        }
                        return sv;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: ReadVersion");
                return null;
            }
        }

        private static List<PrinterClass> ReadPrinters(SqlConnection sqConnection)
        {
            List<PrinterClass> sprinter = new List<PrinterClass>();
            try
            {
                SqlCommand cmd = new SqlCommand(string.Format("SELECT * FROM sPrinter  order by id"), sqConnection);
                using (SqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    int colCount = sqlReader.FieldCount;
                    while (sqlReader.Read())
                    {
                        PrinterClass mPRinter = new PrinterClass();
                        for (int i = 0; i < colCount; i++)
                        {
                            string fldType = sqlReader.GetDataTypeName(i).ToUpper();
                            object o = sqlReader.GetValue(i);
                            string fldName = sqlReader.GetName(i).ToUpper();
                            try
                            {
                                switch (fldName)
                                {
                                    case ("ID"):
                                        {
                                            mPRinter.id = GetValueLong(o, fldType);
                                            break;
                                        }
                                    case ("ISUSE"):
                                        {
                                            mPRinter.isUse = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("PRINTERNAME"):
                                        {
                                            mPRinter.Name = (string)o;
                                            break;
                                        }
                                    case ("PRINTERMODEL"):
                                        {
                                            mPRinter.Model = (string)o;
                                            break;
                                        }
                                    case ("PRINTERIP"):
                                        {
                                            mPRinter.IP = (string)o;
                                            break;
                                        }
                                    case ("RESOLUTION"):
                                        {
                                            mPRinter.PPM = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("SPEED"):
                                        {
                                            mPRinter.Speed = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("DENSITY"):
                                        {
                                            mPRinter.Density = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("DIRECTION"):
                                        {
                                            mPRinter.Direction = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("LINEID"):
                                        {
                                            mPRinter.LineID = GetValueInt(o, fldType);
                                            break;
                                        }
                                    case ("ACTION"):
                                        {
                                            mPRinter.PrintMode = GetValueInt(o, fldType);
                                            // Print modes above 2 are stored back as 0. Values
                                            // from 0 to 2 are kept as they are.
                                            if (mPRinter.PrintMode > 2)
                                            {
                                                mPRinter.PrintMode = 0;
                                            }
                                            break;
                                        }
                                }
                            }
                            catch (Exception e)
                            {
                                Common.Logging.LogSqlCatch(e, "MSSQL: ReadPrinters get data");
                            }
                        }
                        // A row is added even if some of its columns failed to convert, with
                        // defaults for those fields.
                        sprinter.Add(mPRinter);
                    }
                }
                return sprinter;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: ReadPrinters");
                return null;
            }
        }

        static int PrinterDelete(MainWindow mParent,long Index, SqlConnection sqConnection)
        {
            SqlCommand sc = new SqlCommand();
            try
            {
                sc.Connection = sqConnection;
                sc.CommandText = string.Format("delete from sPrinter where id = {0}", Index);
                return sc.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: PrinterDelete");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        static int PrinterUpdate(MainWindow mParent, PrinterClass sprinter, SqlConnection sqConnection)
        {
            SqlCommand sc = new SqlCommand();
            try
            {
                sc.Connection = sqConnection;
                // Format argument 9 is an unused 0, which is why placeholders {2}, {3} and {9} do
                // not appear. Text values go through parameters, numbers are formatted inline.
                sc.CommandText = string.Format("update sPrinter set printerName=@printerName,LineID = {1}, printerModel=@printerModel , PrinterIP = @printerIP,resolution={4} , Speed={5} , Density={6} , Direction ={7}, Action ={8},  isUse={10} where id = {11} ",
                    sprinter.Name, sprinter.LineID, sprinter.Model, sprinter.IP, sprinter.PPM, sprinter.Speed, sprinter.Density, sprinter.Direction, sprinter.PrintMode, 0, sprinter.isUse, sprinter.id);
                sc.Parameters.AddWithValue("@printerName", (object)sprinter.Name ?? "");
                sc.Parameters.AddWithValue("@printerModel", (object)sprinter.Model ?? "");
                sc.Parameters.AddWithValue("@printerIP", (object)sprinter.IP ?? "");
                return sc.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: PrinterUpdate");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return -1;
        }

        static long PrinterInsert(MainWindow mParent, PrinterClass sprinter, SqlConnection sqConnection)
        {
            SqlCommand sc = new SqlCommand();
            try
            {
                sc.Connection = sqConnection;
                sc.CommandText = string.Format("insert into sPrinter (printerName,LineID, printerModel ,PrinterIP,resolution , Speed , Density , Direction , Action ,  isUse) values  (@printerName ,{1},@printerModel, @printerIP,{4}, {5},{6},{7},{8},{10}) ",
                    sprinter.Name, sprinter.LineID, sprinter.Model, sprinter.IP, sprinter.PPM, sprinter.Speed, sprinter.Density, sprinter.Direction, sprinter.PrintMode, 0, sprinter.isUse);
                sc.Parameters.AddWithValue("@printerName", (object)sprinter.Name ?? "");
                sc.Parameters.AddWithValue("@printerModel", (object)sprinter.Model ?? "");
                sc.Parameters.AddWithValue("@printerIP", (object)sprinter.IP ?? "");
                sc.ExecuteNonQuery();
                // IDENT_CURRENT gives the last identity value for the table from any session, so
                // it is read right after the insert.
                sc = new SqlCommand("SELECT CONVERT(INT, IDENT_CURRENT('sPrinter'))", sqConnection);
                using (SqlDataReader sqlReader = sc.ExecuteReader())
                {
                    if (sqlReader.Read())
                    {
                        string fldType = sqlReader.GetDataTypeName(0).ToUpper();
                        object o = sqlReader.GetValue(0);
                        return GetValueLong(o, fldType);
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: PrinterInsert");
                // A message box is shown only on the UI thread, since StoreData may call this from
                // elsewhere.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Common_Class.MessageBoxShow(mParent, e.Message);
                }
            }
            // Returns -1 on failure or when no identity value comes back. StoreData checks for
            // this.
            return -1;
        }

        /// <summary>
        /// Adds a default to every sProduction column: 0 for INT columns and an empty string for
        /// all others. This lets inserts that leave out columns still succeed.
        /// </summary>
        static bool ProductionCorrectTable(MainWindow mParent, SqlConnection sqConnection)
        {
            List<string> FildNames = new List<string>();
            List<string> FildTypes = new List<string>();
            SqlCommand sc = new SqlCommand();
            try
            {
                sc.Connection = sqConnection;
                sc.CommandText = "SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sProduction' ORDER BY ORDINAL_POSITION";
                using (SqlDataReader sqlReader = sc.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        FildNames.Add((string)sqlReader.GetValue(0));
                        FildTypes.Add((string)sqlReader.GetValue(1));
                    }
                }
                for (int i = 0; i < FildNames.Count; i++)
                {
                    string s = "";
                    if (FildTypes[i].ToUpper() == "INT")
                    {
                        s = string.Format("alter table sProduction ADD DEFAULT 0 FOR {0}", FildNames[i]);
                    }
                    else
                    {
                        s = string.Format("alter table sProduction ADD DEFAULT '' FOR {0}", FildNames[i]);
                    }
                    // SQL_Exec runs the statement on the same command. Columns that already have a
                    // default are handled there, so the loop goes on over all columns.
                    SQL_Exec(sc, s);
                }
                return true;
            }
            catch (Exception e)
            {
                Common.Logging.LogSqlCatch(e, "MSSQL: ProductionCorrectTable");
                Common_Class.MessageBoxShow(mParent, e.Message);
            }
            return false;
        }
    }
}
