/*
 * Defines the data types for production results and application settings. FullResults_Class groups
 * lists of item results, rejects, boxes and pallets together with a counter object. Each record
 * type copies itself with MemberwiseClone, and because its members are numbers, strings, Guid and
 * DateTime values, such a copy shares no mutable state. Settings and LocalStored are saved and
 * loaded as XML files in the current directory with XmlSerializer, and loading Settings also
 * resets a per-day counter when the calendar day has changed. DataBaseClass groups the printer,
 * label, field, product, order, line and font lists, and its static Copy duplicates them list by
 * list.
 */
using Avalonia.Controls;
using Common;
using ReactiveUI;
using SkiaSharp;
using Microsoft.Data.Sqlite;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using static lable_redo_v4.Settings;

namespace lable_redo_v4
{
    /// <summary>
    /// Container for one set of result records; resultCounter is a separate object, and nothing
    /// here keeps it in step with the list sizes.
    /// </summary>
    public class FullResults_Class
    {
        public List<Results> listResults = new List<Results>();
        public List<Rejecting> listRejects = new List<Rejecting>();
        public List<ResultBox> listBoxes = new List<ResultBox>();
        public List<ResultPallett> listPallett = new List<ResultPallett>();
        public ResultCounter_Class resultCounter = new ResultCounter_Class();

        /// <summary>
        /// Counts records across the four lists only and does not read resultCounter. For example,
        /// 10 results, 2 rejects, 1 box and 0 pallets give 13.
        /// </summary>
        public int GetFullCount()
        {
            return listResults.Count + listRejects.Count + listBoxes.Count + listPallett.Count;
        }
    }

    /// <summary>
    /// Plain counters with public setters; nothing in this file updates them.
    /// </summary>
    public class ResultCounter_Class
    {
        public int Result { get; set; } = 0;
        public int Reject { get; set; } = 0;
        public int Boxes { get; set; } = 0;
        public int Palletts { get; set; } = 0;
        public ResultCounter_Class()
        {

        }
    }

    /// <summary>
    /// One item result record. Clone and Copy return a member-by-member copy that is fully
    /// independent, since no member refers to a mutable object.
    /// </summary>
    [Serializable]
    public class Results : ICloneable
    {
        public Guid OrderUUID { get; set; } = Guid.Empty;
        public long ID { get; set; } = 0;
        public int LineId { get; set; } = 0;
        public long ProdId { get; set; } = 0;
        public long OrderId { get; set; } = 0;
        public string CameraData { get; set; } = "";
        public long CriptoId { get; set; } = 0;
        public int Weight { get; set; } = 0;
        public int RealWeight { get; set; } = 0;
        public long BoxID { get; set; } = 0;
        public long PallettID { get; set; } = 0;
        public int BoxNum { get; set; } = 0;
        public int PallettNum { get; set; } = 0;
        public int isPrinted { get; set; } = 0;
        public int isRead { get; set; } = 0;
        public int isUpload { get; set; } = 0;
        public int isClosed { get; set; } = 0;
        public int isDeleted { get; set; } = 0;
        public int isError {  get; set; } = 0;
        /// <summary>
        /// DateTime.Now is read when each instance is created, so rDate and createDate start as the
        /// construction time until they are assigned or filled by deserialization.
        /// </summary>
        public DateTime rDate { get; set; } = DateTime.Now;
        public DateTime createDate { get; set; } = DateTime.Now;
        public string DateWork { get; set; } = "";
        public int GlobalIndex { get; set; } = 0;
        public int MeasureId { get; set; } = 0;
        public Results()
        {

        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public Results Copy()
        {
            return (Results)this.Clone();
        }
    }

    [Serializable]
    public class Rejecting : ICloneable
    {
        public long ID { get; set; } = 0;
        public Guid OrderUUID { get; set; } = Guid.Empty;
        public int outWeigth { get; set; } = 0;
        public DateTime CurrDate { get; set; } = DateTime.Now;
        public string WorkDate { get; set; } = "";
        public int GlobalIndex { get; set; } = 0;
        public int ErrorCode { get; set; } = 0;
        public string Code { get; set; } = "";
        public long OrderId { get; set; } = 0;
        public long ProdId { get; set; } = 0;
        public long LineId { get; set; } = 0;
        public int isClosed { get; set; } = 0;
        public int isRead { get; set; } = 0;
        public int isPrinted { get; set; } = 0;
        public int isUpload { get; set; } = 0;

        public Rejecting()
        {

        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Static form of Clone; both it and Copy return a member-wise copy of the reject record.
        /// </summary>
        public static Rejecting Clone(Rejecting st)
        {
            return (Rejecting)st.Clone();
        }

        public Rejecting Copy()
        {
            return (Rejecting)this.Clone();
        }
    }

    [Serializable]
    public class ResultBox : ICloneable
    {
        public Guid OrderUUID { get; set; } = Guid.Empty;
        public long ID { get; set; } = 0;
        public int LineId { get; set; } = 0;
        public long ProdId { get; set; } = 0;
        public long OrderId { get; set; } = 0;
        public int Weigth { get; set; } = 0;
        public int BoxNum { get; set; } = 0;
        public int PallettId { get; set; } = 0;
        public int PallettNum { get; set; } = 0;
        public int itemsCount { get; set; } = 0;
        public int isClosed { get; set; } = 0;
        public int isPrinted { get; set; } = 0;
        public int isUsed { get; set; } = 0;
        public int isUpload {  get; set; } = 0;
        public DateTime rDate { get; set; } = DateTime.Now;
        public DateTime DateWork { get; set; } = DateTime.Now;
        public ResultBox()
        {

        }
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public ResultBox Copy()
        {
            return (ResultBox)this.Clone();
        }
    }

    [Serializable]
    public class ResultPallett : ICloneable
    {
        public long ID { get; set; } = 0;
        public Guid OrderUUID { get; set; } = Guid.Empty;
        public int LineId { get; set; } = 0;
        public long ProdId { get; set; } = 0;
        public long OrderId { get; set; } = 0;
        public int Weigth { get; set; } = 0;
        public int BoxCount { get; set; } = 0;
        public int ItemsCount { get; set; } = 0;
        public int PallettNum { get; set; } = 0;
        public int isClosed { get; set; } = 0;
        public int isPrinted { get; set; } = 0;
        public int isUsed { get; set; } = 0;
        public int isUpload {  get; set; } = 0;
        public DateTime rDate { get; set; } = DateTime.Now;
        public DateTime DateWork { get; set; } = DateTime.Now;

        public ResultPallett()
        {

        }
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public ResultPallett Copy()
        {
            return (ResultPallett)this.Clone();
        }
    }

    /// <summary>
    /// Holds the barcode texts of one box in several symbologies; each stays an empty string until
    /// assigned.
    /// </summary>
    [Serializable]
    public class BoxBarCodes : ICloneable
    {
        public Guid OrderUUId { get; set; } = Guid.Empty;
        public long BoxId { get; set; } = 0;
        public int BoxNum { get; set; } = 0;
        public int LineId { get; set; } = 0;
        public long OrderId { get; set; } = 0;
        public string EAN13 { get; set; } = "";
        public string GS1_128 { get; set; } = "";
        public string SSCC { get; set; } = "";
        public string ITF14 { get; set; } = "";
        public string GS1DataBar { get; set; } = "";
        public string DMatrix { get; set; } = "";

        public string QRCode { get; set; } = "";
        public string Code_128 { get; set; } = "";

        /// <summary>
        /// Sets only BoxId, OrderId and OrderUUId; BoxNum, LineId and every code string keep their
        /// initial values.
        /// </summary>
        public BoxBarCodes(long boxId, long _orderId, Guid _orderUuid)
        {
            this.BoxId = boxId;
            this.OrderId = _orderId;
            this.OrderUUId = _orderUuid;
        }

        /// <summary>
        /// Resets BoxId and all eight code strings but keeps BoxNum, LineId, OrderId and OrderUUId,
        /// so the object stays linked to its order when filled again.
        /// </summary>
        public void Clear()
        {
            BoxId = 0;
            EAN13 = "";
            GS1_128 = "";
            SSCC = "";
            ITF14 = "";
            GS1DataBar = "";
            DMatrix = "";
            QRCode = "";
            Code_128 = "";
        }

        public bool isEmpty()
        {
            // Empty means every code string equals "". BoxId is not considered, and a code set to
            // null counts as non-empty because null differs from "".
            if(EAN13!=""|| GS1_128 != "" || SSCC != "" || ITF14 != "" || GS1DataBar != "" || DMatrix != "" || QRCode!="" || Code_128 != "")
            {
                return false;
            }
            return true;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public BoxBarCodes Copy()
        {
            return (BoxBarCodes)this.Clone();
        }
    }

    /// <summary>
    /// Settings written whole to cfg.xml; XmlSerializer writes the public fields, so adding a
    /// public field adds it to the file.
    /// </summary>
    public class Settings
    {
        public string LastWorkDir = "";
        public string LastUploadDirectory = "";
        public string LastStoreOrderDirectory = "";
        public string LastStorePrintFileDirectory = "";
        public string LastLoadOrderDirectory = "";
        public string LastCVSDirectory = "";
        public int LastPrinterIndexSelected = -1;
        public int LastShildIndexSelected = -1;
        public int LastProductIndexSelected = -1;
        public bool IsFullScreen = true;
        public double LastScreenSize_X = 0;
        public double LastScreenSize_Y = 0;

        public int s21Len = 10;
        public int s10Len = 10;
        public string INN = "000000000000";
        public string UpdateServer = "http://lansatia.ru";

        /// <summary>
        /// LastDataUsed and GlobalCountForDay form a per-day counter, which RestoreCFGFile sets
        /// back to 0 when the saved day is not today.
        /// </summary>
        public DateTime LastDataUsed=DateTime.Now;
        public int GlobalCountForDay=0;
        public List<string> ListOpenedFiles = new List<string>();

        public Services.CodeFiles.CodeFileConnectionSettings LastCodeFileConnection = new Services.CodeFiles.CodeFileConnectionSettings();
        public bool TaskAutoUpdate = false;


        /// <summary>
        /// Writes mParam to cfg.xml in the current working directory, replacing any existing file,
        /// and returns true on success. On failure it returns false and shows a message only when
        /// mParent is not null.
        /// </summary>
        public static bool StoreCFGFile(lable_redo_v4.Views.MainWindow mParent,Settings mParam)
        {
            try
            {
                String file = Path.Combine(Directory.GetCurrentDirectory(), "cfg.xml");
                XmlSerializer sr = new XmlSerializer(typeof(Settings));
                // This clears the password on the live mParam object, not only in the file, so
                // after saving with RememberPassword off the in-memory password is empty too.
                if (mParam.LastCodeFileConnection != null && !mParam.LastCodeFileConnection.RememberPassword)
                {
                    mParam.LastCodeFileConnection.Password = "";
                }
                System.IO.TextWriter writer = new System.IO.StreamWriter(file);
                sr.Serialize(writer, mParam);
                writer.Close();
                return true;
            }
            catch (Exception ex)
            {
                if (mParent != null)
                {
                    Common.Common_Class.MessageBoxShow(mParent, "Error #1008, " + ex.Message, "Ошибка сохранения");
                }
            }
            return false;
        }

        /// <summary>
        /// Reads cfg.xml into param. If the file is read, the method returns true. If the file is
        /// missing, it writes a default file and returns false. If an exception occurs, it shows a
        /// message and returns false. In both false cases param is a new default object.
        /// </summary>
        public static bool RestoreCFGFile(lable_redo_v4.Views.MainWindow mParent,out Settings param)
        {
            try
            {
                String file = Path.Combine(Directory.GetCurrentDirectory(), "cfg.xml");
                if (File.Exists(file))
                {
                    XmlSerializer reader = new XmlSerializer(typeof(Settings));
                    System.IO.TextReader reader2 = new System.IO.StreamReader(file);
                    param = (Settings)reader.Deserialize(reader2);
                    reader2.Close();
                    // When Deserialize yields null, these adjustments are skipped and the method
                    // still returns true.
                    if(param!=null)
                    {
                        if(param.LastCodeFileConnection != null && !param.LastCodeFileConnection.RememberPassword)
                        {
                            param.LastCodeFileConnection.Password = "";
                        }
                        // Both day-of-year and year are compared, so the same day number in
                        // another year still resets. For example, day 40 saved and day 40 loaded a
                        // year later: the years differ, so the counter becomes 0 and LastDataUsed
                        // becomes now.
                        if (DateTime.Now.DayOfYear != param.LastDataUsed.DayOfYear || DateTime.Now.Year != param.LastDataUsed.Year)
                        {
                            param.LastDataUsed = DateTime.Now;
                            param.GlobalCountForDay = 0;
                        }
                    }
                    return true;
                }
                else
                {
                    // The default written here is not the object handed back: control falls
                    // through to the assignment after the try, which creates another new Settings
                    // and returns false.
                    param = new Settings();
                    StoreCFGFile(mParent, param);
                }
            }
            catch(Exception ex)
            {
                Common.Common_Class.MessageBoxShow(mParent, "Error #1009, " + ex.Message, "Ошибка сохранения");
            }
            param = new Settings();
            return false;
        }
    }

    /// <summary>
    /// Buffer sizes, copy counts and IDs kept in local.xml, separate from cfg.xml; the field
    /// initializers supply the values used when no file exists.
    /// </summary>
    [Serializable]
    public class LocalStored
    {
        public int QsLastPrinterBufferSize = 10;
        public int PpLastPrinterBufferSize = 10;
        public int PcLastPrintCopies = 1;
        public int DcLastPrintCopies = 1;
        public int QsLastPrintCopies = 1;
        public long QsLastProductID = -1;
        public long QsLastPrinterID = -1;
        public long QsLastShildID = -1;
        public int DcLastPrinterBufferSize = 10;
        public long DcLastProductID = -1;
        public long DcLastPrinterID = -1;
        public long DcLastShildID = -1;

        public long PpLastProductID = -1;
        public long PpLastPrinterID = -1;
        public long PpLastShildID = -1;

        /// <summary>
        /// FileMode.Create truncates an existing local.xml; any exception is swallowed and shows
        /// only as the false result.
        /// </summary>
        public static bool Store(LocalStored _local)
        {
            try
            {
                XmlSerializer sr = new XmlSerializer(typeof(LocalStored));
                using (var fileStream = new FileStream("local.xml", FileMode.Create))
                {
                    sr.Serialize(fileStream, _local);
                }
                return true;
            }
            catch
            {

            }
            return false;

        }

        /// <summary>
        /// Never throws to the caller: a missing file and a read failure, which is logged, both
        /// yield a new LocalStored with the initializer values.
        /// </summary>
        public static LocalStored Load()
        {
            if (!File.Exists("local.xml"))
            {
                return new LocalStored();
            }

            try
            {
                XmlSerializer sr = new XmlSerializer(typeof(LocalStored));
                using (var fileStream = new FileStream("local.xml", FileMode.Open))
                {
                    return (LocalStored)sr.Deserialize(fileStream);
                }
            }
            catch(Exception ex)
            {
                Logging.LogCatch(ex, "Load");
                return new LocalStored();
            }
        }
    }


    #region Database


    /// <summary>
    /// In-memory set of printers, labels, fields, products, orders, lines and fonts.
    /// </summary>
    [Serializable]
    public class DataBaseClass : ICloneable
    {
        public string FileName = "";
        public List<PrinterClass> printer = new List<PrinterClass>();

        public List<ShildClass> shild = new List<ShildClass>();
        public List<FieldClass> fields = new List<FieldClass>();
        public List<ProductionClass> productions = new List<ProductionClass>();
        public List<OrderClass> orders = new List<OrderClass>();
 
        public List<LineInfoClass> lines = new List<LineInfoClass>();
        public List<Common.GFonts> gfonts = new List<Common.GFonts>();

        #region rebuild

        public DataBaseClass() { }

        /// <summary>
        /// Member-wise copy, so the lists stay shared with the source; the static Copy builds
        /// separate lists.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public DataBaseClass Copy()
        {
            return (DataBaseClass)this.Clone();
        }

        /// <summary>
        /// Returns null for a null source. It starts from a member-wise copy, then replaces each
        /// list with one built by the element type's CopyList; a null source list becomes an empty
        /// list.
        /// </summary>
        public static DataBaseClass Copy(DataBaseClass shildIn,string fName)
        {
            if (shildIn == null) return null;
            DataBaseClass shildOut = shildIn.Copy();
            shildOut.printer = shildIn.printer != null ? PrinterClass.CopyList(shildIn.printer) : new List<PrinterClass>();
            shildOut.productions = shildIn.productions != null ? ProductionClass.CopyList(shildIn.productions) : new List<ProductionClass>();
            shildOut.fields = shildIn.fields != null ? FieldClass.CopyList(shildIn.fields) : new List<FieldClass>();
            // Each copied label carries its own copied Fields list, separate from the top-level
            // fields list copied above.
            shildOut.shild = shildIn.shild != null ? ShildClass.CopyList(shildIn.shild) : new List<ShildClass>();
            shildOut.orders = shildIn.orders != null ? OrderClass.CopyList(shildIn.orders) : new List<OrderClass>();
            // Fonts get a new list, but its elements are taken over as they are, without copying
            // each one.
            shildOut.gfonts = shildIn.gfonts != null ? new List<GFonts>(shildIn.gfonts) : new List<Common.GFonts>();
            shildOut.lines = shildIn.lines != null ? LineInfoClass.CopyList(shildIn.lines) : new List<LineInfoClass>();
            // An empty fName keeps the FileName that came with the member-wise copy.
            if(fName != "")
            {
                shildOut.FileName = fName;
            }
            return shildOut;
        }
        public static DataBaseClass Copy(DataBaseClass shildIn)
        {
            return DataBaseClass.Copy(shildIn, "");
        }
        #endregion
    }

    public class DB_Version_Class
    {
        public long ID;
        public int Version = 0;
        public int Revision = 0;
    }

    #endregion
}
