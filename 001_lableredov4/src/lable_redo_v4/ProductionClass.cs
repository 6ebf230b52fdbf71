/*
 * Defines serializable records for products, printers, orders and production lines, and a GS1
 * content holder that parses marking codes. Each record copies itself with a shallow
 * MemberwiseClone. The static CopyList helpers build new lists of such copies, so edits to a copy
 * do not touch the source objects. ProductionClass and PrinterClass offer a field-by-field
 * Compare, and ProductionClass.Fill writes exactly the field set that Compare reads. OrderClass
 * saves itself through XmlSerializer and reloads the result, renaming the root element between
 * OrderClass and Order on the way. GS1_Content.TryDecodeCsvCode accepts bracketed, GS-separated or
 * raw codes, and hands the first two forms to DecodeGS1 to split out the AIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lable_redo_v4
{
    #region Producion class

    [Serializable]
    public class ProductionClass : ICloneable
    {
        public long ID;

        public Guid UniqueId = Guid.Empty;
        /// <summary>
        /// The Shild IDs start at -1 and the UUIDs at Guid.Empty. Every constructor shown sets
        /// ShildID, and Copy(true) sets it to 0 on the copy instead.
        /// </summary>
        public long ShildID = -1;
        public long ShildResumeID = -1;
        public long ShildPalletID = -1;
        public long ShildBottomID = -1;
        public Guid ShildUUID = System.Guid.Empty;
        public Guid ShildResumeUUID = System.Guid.Empty;
        public Guid ShildPalletUUID = System.Guid.Empty;
        public Guid ShildBottomUUID = System.Guid.Empty;

        public int PLU;
        public int Tare;
        public int BoxTare;
        public int Price;
        public int StorLife;
        public int Prefix;
        public int isUseUuid;
        public int WinMax;
        public int WinMin;
        public int FixWeight;
        public int FixBoxWeight;

        public string Name = "";
        public string Compound = "";
        public string Comment = "";
        /// <summary>
        /// The default GTIN is fourteen zeros, the same width that DecodeGS1 reads after AI 01. The
        /// isDefault constructors assign the same value again.
        /// </summary>
        public string GTIN = "00000000000000";
        public int isUse = 1;
        public string NameForShild = "";
        public string SertDate = "";
        public string SerName = "";
        public string SertNum = "";
        public string Tnvd = "";
        public string VSD = "";
        public string Code1C = "";
        public int isUseQS = 1;
        public int LineId;
        public string Field1 = "";
        public string Field2 = "";
        public string Field3 = "";
        public string Field4 = "";
        public string Field5 = "";
        public string Field6 = "";
        public string Field7 = "";
        public string Field8 = "";
        public string Field9 = "";
        public string Field10 = "";
        public string Field11 = "";
        public string Field12 = "";
        public string Field13 = "";
        public string Field14 = "";
        public string Field15 = "";
        public string GTIN_2 = "";
        public int isStaticWeigth;
        public string INN = "";
        public string GSP = "";
        public int isNotCheckBarCode;
        public int ParametrGroup;
        public bool isUpdate;
        public bool isDeleted;
        public bool isSelected;
        /// <summary>
        /// WorkDate holds the moment the instance was created. Neither Compare nor Fill touches it.
        /// </summary>
        public DateTime WorkDate = DateTime.Now;
        public string lastGs1Databar = "";
        public int Shrink;
        //-------------------
        public ProductionClass(long _shild)
        {
            ShildID = _shild;
        }
        /// <summary>
        /// Returns this object's own ID when some element of the list has the same ID, and -1
        /// otherwise, so the result is never a position in the list. An empty list gives -1, and a
        /// null list throws in the foreach.
        /// </summary>
        public long GetIdIndex(List<ProductionClass> pdi)
        {
            foreach (var p in pdi)
            {
                if (p.ID == ID) return ID;
            }
            return -1;
        }
        /// <summary>
        /// The isDefault flag is never read. Both overloads fill fixed placeholder texts for the
        /// name, the label name and the composition. The second overload replaces only Name with
        /// the given text.
        /// </summary>
        public ProductionClass(long _shild, bool isDefault)
        {
            ShildID = _shild;
            GTIN = "00000000000000";
            Name = "Наименование";
            NameForShild = "Наименование";
            Compound = "состав товара";
        }
        public ProductionClass(long _shild, bool isDefault, string _name)
        {
            ShildID = _shild;
            GTIN = "00000000000000";
            Name = _name;
            NameForShild = "Наименование";
            Compound = "состав товара";
        }
        /// <summary>
        /// Every field is a number, bool, string, Guid or DateTime, so this shallow copy shares no
        /// mutable data with its source and either one can be edited alone.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public static ProductionClass Clone(ProductionClass st)
        {
            return (ProductionClass)st.Clone();
        }
        /// <summary>
        /// Copy(true) sets ShildID to 0 on the copy only. Every other field, ID included, keeps the
        /// source value.
        /// </summary>
        public ProductionClass Copy(bool isReset)
        {
            ProductionClass s = (ProductionClass)Clone();
            if (isReset) s.ShildID = 0;
            return s;
        }
        public ProductionClass Copy()
        {
            return Copy(false);
        }
        /// <summary>
        /// A null list gives an empty list rather than null. A null element inside the list throws
        /// when its Copy is called.
        /// </summary>
        public static List<ProductionClass> CopyList(List<ProductionClass> lpc)
        {
            var ret = new List<ProductionClass>();
            if (lpc != null)
            {
                foreach (var p in lpc) ret.Add(p.Copy());
            }
            return ret;
        }
        /// <summary>
        /// The label name wins whenever it is not the empty string. A null NameForShild also passes
        /// this check and is returned as null.
        /// </summary>
        public string GetProdName()
        {
            if (NameForShild != "") return NameForShild;
            return Name;
        }
        /// <summary>
        /// Reads the same field set that Fill writes, so after a.Fill(b), a.Compare(b) is true.
        /// UniqueId, the Shild UUID fields, ShildBottomID, isUpdate, isSelected, WorkDate,
        /// lastGs1Databar and Shrink are not checked, so objects that differ only there compare
        /// equal. Strings are compared by value, and a null argument throws on the first read.
        /// </summary>
        public bool Compare(ProductionClass pc)
        {
            if (ID != pc.ID) return false;
            if (ShildID != pc.ShildID) return false;
            if (ShildResumeID != pc.ShildResumeID) return false;
            if (ShildPalletID != pc.ShildPalletID) return false;
            if (PLU != pc.PLU) return false;
            if (Tare != pc.Tare) return false;
            if (BoxTare != pc.BoxTare) return false;
            if (Price != pc.Price) return false;
            if (StorLife != pc.StorLife) return false;
            if (Name != pc.Name) return false;
            if (Compound != pc.Compound) return false;
            if (Comment != pc.Comment) return false;
            if (GTIN != pc.GTIN) return false;
            if (isUse != pc.isUse) return false;
            if (Prefix != pc.Prefix) return false;
            if (NameForShild != pc.NameForShild) return false;
            if (SertDate != pc.SertDate) return false;
            if (SerName != pc.SerName) return false;
            if (SertNum != pc.SertNum) return false;
            if (Tnvd != pc.Tnvd) return false;
            if (VSD != pc.VSD) return false;
            if (Code1C != pc.Code1C) return false;
            if (isUseQS != pc.isUseQS) return false;
            if (isUseUuid != pc.isUseUuid) return false;
            if (WinMax != pc.WinMax) return false;
            if (WinMin != pc.WinMin) return false;
            if (FixWeight != pc.FixWeight) return false;
            if (FixBoxWeight != pc.FixBoxWeight) return false;
            if (Field1 != pc.Field1) return false;
            if (Field2 != pc.Field2) return false;
            if (Field3 != pc.Field3) return false;
            if (Field4 != pc.Field4) return false;
            if (Field5 != pc.Field5) return false;
            if (Field6 != pc.Field6) return false;
            if (Field7 != pc.Field7) return false;
            if (Field8 != pc.Field8) return false;
            if (Field9 != pc.Field9) return false;
            if (Field10 != pc.Field10) return false;
            if (Field11 != pc.Field11) return false;
            if (Field12 != pc.Field12) return false;
            if (Field13 != pc.Field13) return false;
            if (Field14 != pc.Field14) return false;
            if (Field15 != pc.Field15) return false;
            if (LineId != pc.LineId) return false;
            if (GTIN_2 != pc.GTIN_2) return false;
            if (isStaticWeigth != pc.isStaticWeigth) return false;
            if (INN != pc.INN) return false;
            if (GSP != pc.GSP) return false;
            if (isNotCheckBarCode != pc.isNotCheckBarCode) return false;
            if (isDeleted != pc.isDeleted) return false;
            if (ParametrGroup != pc.ParametrGroup) return false;
            return true;
        }
        /// <summary>
        /// Overwrites this instance in place instead of replacing the reference, so everything
        /// holding the reference sees the new values. Fields outside the Compare set keep their
        /// current values.
        /// </summary>
        public void Fill(ProductionClass pc)
        {
            ID = pc.ID;
            ShildID = pc.ShildID;
            ShildResumeID = pc.ShildResumeID;
            ShildPalletID = pc.ShildPalletID;
            PLU = pc.PLU;
            Tare = pc.Tare;
            BoxTare = pc.BoxTare;
            Price = pc.Price;
            StorLife = pc.StorLife;
            Name = pc.Name;
            Compound = pc.Compound;
            Comment = pc.Comment;
            GTIN = pc.GTIN;
            isUse = pc.isUse;
            Prefix = pc.Prefix;
            NameForShild = pc.NameForShild;
            SertDate = pc.SertDate;
            SerName = pc.SerName;
            SertNum = pc.SertNum;
            Tnvd = pc.Tnvd;
            VSD = pc.VSD;
            Code1C = pc.Code1C;
            isUseQS = pc.isUseQS;
            isUseUuid = pc.isUseUuid;
            WinMax = pc.WinMax;
            WinMin = pc.WinMin;
            FixWeight = pc.FixWeight;
            FixBoxWeight = pc.FixBoxWeight;
            Field1 = pc.Field1;
            Field2 = pc.Field2;
            Field3 = pc.Field3;
            Field4 = pc.Field4;
            Field5 = pc.Field5;
            Field6 = pc.Field6;
            Field7 = pc.Field7;
            Field8 = pc.Field8;
            Field9 = pc.Field9;
            Field10 = pc.Field10;
            Field11 = pc.Field11;
            Field12 = pc.Field12;
            Field13 = pc.Field13;
            Field14 = pc.Field14;
            Field15 = pc.Field15;
            LineId = pc.LineId;
            GTIN_2 = pc.GTIN_2;
            isStaticWeigth = pc.isStaticWeigth;
            INN = pc.INN;
            GSP = pc.GSP;
            isNotCheckBarCode = pc.isNotCheckBarCode;
            isDeleted = pc.isDeleted;
            ParametrGroup = pc.ParametrGroup;
        }
    }
    #endregion
    #region Printer class
    [Serializable]
    public class PrinterClass : ICloneable
    {
        public long id;
        public string Name = "";
        /// <summary>
        /// Default print settings are Speed 4, Density 14 and PPM 8. Direction, PrintMode, isUse
        /// and LineID start at 0.
        /// </summary>
        public int Speed = 4;
        public int Density = 14;
        public int PrintMode;
        public string Model = "";
        public string IP = "";
        public int PPM = 8, Direction;
        public int isUse;
        public int LineID;
        public bool isUpdate, isDeleted, isSelected;


        public object Clone()//копия класса, для последующего редактирования
        {
            return this.MemberwiseClone();
        }
        public static PrinterClass Clone(PrinterClass st)
        {
            return (PrinterClass)st.Clone();
        }
        public PrinterClass Copy()
        {
            return (PrinterClass)this.Clone();
        }
        /// <summary>
        /// Same lookup as ProductionClass.GetIdIndex: it returns this printer's own id when the
        /// list contains it, and -1 when it does not.
        /// </summary>
        public long GetIdIndex(List<PrinterClass> pci)
        {
            foreach (var p in pci)
            {
                if (p.id == id) return id;
            }
            return -1;
        }
        public static List<PrinterClass> CopyList(List<PrinterClass> lpc)
        {
            var ret = new List<PrinterClass>();
            if (lpc != null)
            {
                foreach (var p in lpc) ret.Add(p.Copy());
            }
            return ret;
        }
        /// <summary>
        /// Checks every field except isUpdate and isSelected. A null argument throws because pc is
        /// read first.
        /// </summary>
        public bool Compare(PrinterClass pc)
        {
            if (pc.id != id) return false;
            if (pc.Speed != Speed) return false;
            if (pc.Density != Density) return false;
            if (pc.PrintMode != PrintMode) return false;
            if (pc.Name != Name) return false;
            if (pc.Model != Model) return false;
            if (pc.IP != IP) return false;
            if (pc.PPM != PPM) return false;
            if (pc.Direction != Direction) return false;
            if (pc.isUse != isUse) return false;
            if (pc.LineID != LineID) return false;
            if (pc.isDeleted != isDeleted) return false;
            return true;
        }
        public Printers.PrinterModels GetPrinterModel()
        {
            // The catalog rule: the match ignores case and substrings, so "godex g500" maps to
            // GODEX; TSC is checked first and ARNI uses the TSC commands.
            return Common.PrinterModelCatalog.Get(Model).CodeGenerationModel;
        }
    }
    #endregion
    #region Order class

    [Serializable]
    public class OrderClass : ICloneable
    {
        public long ID;

        public Guid UniqueId = Guid.Empty;
        public int LineID;
        //------- параметры гофры
        public int OrderNum;
        public long ProductionId;
        public string ListLines = "";
        public string OrderName = "";
        public Guid ProdUUId = Guid.Empty;
        //------------------
        public string Serial = "";
        public int WeightCurrent;
        public int WeightBox;
        public int WeightTotal;
        public int BoxTotal;
        public int ItemsCount;
        public int BoxCount;
        public int ItemsInBox;
        public int BoxInPalett;
        public int ItemsPalettCount;
        public int PalettCount;
        public int WeightPallett;
        //-------------
        public int BoxPallettCount;
        public int StorLife;
        public int inWork;
        public int isUse;
        public int isClosed;
        public int isPrint;
        /// <summary>
        /// isUseScale, isUsePrinterLocal and isUseCamera default to 1. The other int flags default
        /// to 0.
        /// </summary>
        public int isUseScale = 1;
        public int isUsePrinterLocal = 1;
        public int isUseOrderDate;
        public string OrderField1 = "";
        public string OrderField2 = "";
        public string OrderField3 = "";
        public string OrderField4 = "";
        public string OrderField5 = "";
        public string OrderField6 = "";
        public string OrderField7 = "";
        public string OrderField8 = "";
        public string OrderField9 = "";
        public string OrderField10 = "";

        public string Batch = "";
        public string CustomEAN13 = "";
        public string CustomITF14 = "";
        public string CustomEAN128 = "";

        public string OrderDate = "";
        /// <summary>
        /// StoreXml drops this element. A restored order therefore gets the value from this
        /// initializer, which is the time of deserialization.
        /// </summary>
        public DateTime OrderDateDT = DateTime.Now;

        public string Customer = "";

        public int isUseCamera = 1;

        public string OrderGTIN = "";
        public int WeightBoxMax;
        public int ShildId;
        public int ShildResumeId;
        public int ShildPallettId;

        /// <summary>
        /// RestoreXml needs this public parameterless constructor, because XmlSerializer uses it to
        /// build the object.
        /// </summary>
        public OrderClass()
        {

        }
        public OrderClass(long _id)
        {
            ID = _id;
        }
        /// <summary>
        /// Sample order with ID 0 and the name 00-TEST. The other values it sets already equal the
        /// defaults, so only the name differs from new OrderClass(0).
        /// </summary>
        public static OrderClass getTest()
        {
            return new OrderClass(0)
            {
                OrderName = "00-TEST",
                WeightCurrent = 0,
                WeightBox = 0,
                BoxTotal = 0,
                WeightTotal = 0,
                ItemsCount = 0,
                OrderDate = ""
            };
        }
        public object Clone()//копия класса, для последующего редактирования
        {
            return this.MemberwiseClone();
        }
        public static OrderClass Clone(OrderClass st)
        {
            return (OrderClass)st.Clone();
        }
        /// <summary>
        /// Copy(true) zeroes ID, BoxCount and WeightCurrent on the copy. Totals such as
        /// WeightTotal, BoxTotal and ItemsCount keep the source values.
        /// </summary>
        public OrderClass Copy(bool isReset)
        {
            OrderClass s = (OrderClass)Clone();
            if (isReset)
            {
                s.ID = 0;
                s.BoxCount = 0;
                s.WeightCurrent = 0;
            }
            return s;
        }
        public OrderClass Copy()
        {
            return Copy(false);
        }
        public static List<OrderClass> CopyList(List<OrderClass> lpc)
        {
            var ret = new List<OrderClass>();
            if (lpc != null)
            {
                foreach (var p in lpc) ret.Add(p.Copy());
            }
            return ret;
        }
        /// <summary>
        /// Serializes to a temporary file first, so the lines can be rewritten before the result
        /// goes to fileName. Any exception, from serializing through to writing, gives false.
        /// </summary>
        public static bool StoreXml(string fileName, OrderClass oc)
        {
            try
            {
                var writer = new System.Xml.Serialization.XmlSerializer(typeof(OrderClass));
                var path = System.IO.Path.GetTempFileName();
                System.IO.TextWriter wfile = new System.IO.StreamWriter(path);
                writer.Serialize(wfile, oc);
                wfile.Close();
                // Whole lines are replaced, not just the tag. The root line loses its namespace
                // attributes and becomes a bare <Order>, and the OrderDateDT line is blanked so
                // that element disappears. The opening test does not match the closing tag,
                // because of the slash after the bracket.
                var str = System.IO.File.ReadAllLines(path);
                for (var i = 0; i < str.Length; i++)
                {
                    if (str[i].Contains("<OrderClass")) str[i] = "<Order>";
                    if (str[i].Contains("</OrderClass")) str[i] = "</Order>";
                    if (str[i].Contains("<OrderDateDT")) str[i] = "";
                }
                System.IO.File.WriteAllLines(fileName, str);
                System.IO.File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reverses StoreXml: the root lines are renamed back to OrderClass with the xsd and xsi
        /// namespace declarations, written to a temp file and deserialized. The test ignores case
        /// but needs the closing bracket, so &lt;Order&gt; and &lt;ORDER&gt; match while
        /// &lt;OrderDate&gt; and &lt;OrderName&gt; do not.
        /// </summary>
        public static bool RestoreXml(string fileName, out OrderClass param)
        {
            // GetTempFileName creates an empty file, so the cleanup below deletes it on the
            // failing paths. An exception from this call is outside the try and reaches the
            // caller.
            var temp = System.IO.Path.GetTempFileName();
            try
            {
                if (System.IO.File.Exists(fileName))
                {
                    var str = System.IO.File.ReadAllLines(fileName);
                    for (var i = 0; i < str.Length; i++)
                    {
                        if (str[i].ToUpper().Contains("<ORDER>"))
                            str[i] = "<OrderClass xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">";
                        if (str[i].ToUpper().Contains("</ORDER>")) str[i] = "</OrderClass>";
                    }
                    System.IO.File.WriteAllLines(temp, str);
                    var reader = new System.Xml.Serialization.XmlSerializer(typeof(OrderClass));
                    System.IO.TextReader rfile = new System.IO.StreamReader(temp);
                    var ret = reader.Deserialize(rfile) as OrderClass;
                    // A null result is replaced by a default order, so a true return always comes
                    // with a non-null param.
                    param = ret != null ? ret : new OrderClass();
                    rfile.Close();
                    System.IO.File.Delete(temp);
                    return true;
                }
            }
            catch { }
            try
            {
                if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
            }
            catch { }
            // A missing file or any caught failure ends here. param becomes a new order with ID 0
            // and the result is false, so callers must check the return value and not param.
            param = new OrderClass(0);
            return false;
        }
    }
    #endregion

    #region Line class

    [Serializable]
    public class LineInfoClass : ICloneable
    {
        public long ID;

        public int LineId;
        public int inWork;
        //-----Текущие значения
        public long CurrentOrderId;
        public long CurrentBoxId;
        public long CurrentStaffId;
        public long CurrentPallettId;
        public int CurrentBoxCnt;
        public int CurrentPallettCnt;
        public int CurrentWeight;
        public int CurrentItemsCnt;
        //------------
        public string LineStatus = "";
        public string LineInfo = "";
        public string IP_Address = "";
        public string TypeDB = "";
        public string DBase = "";
        public string Login = "";
        public string Pwd = "";

        /// <summary>
        /// The only constructor takes the line number. Every field is a number or a string, so the
        /// shallow Copy shares no mutable data with the source.
        /// </summary>
        public LineInfoClass(int _lineId)
        {
            LineId = _lineId;
        }
        public object Clone()//копия класса, для последующего редактирования
        {
            return this.MemberwiseClone();
        }
        public LineInfoClass Copy()
        {
            return (LineInfoClass)this.Clone();
        }
        /// <summary>
        /// A null list gives an empty list. Each element is copied with Copy.
        /// </summary>
        public static List<LineInfoClass> CopyList(List<LineInfoClass> lpc)
        {
            var ret = new List<LineInfoClass>();
            if (lpc != null)
            {
                foreach (var p in lpc) ret.Add(p.Copy());
            }
            return ret;
        }
    }
    #endregion

    #region Datamatrix (gs1)
    public class GS1_Content : ICloneable
    {
        public long CriptoID = 0;
        public long ProdID = 0;
        /// <summary>
        /// Only DecodeGS1 sets Weight, when it reads a 31xx AI. It is the integer value of
        /// s3103_Wegth, or -1 when that text is not a number.
        /// </summary>
        public int Weight = 0;
        public bool CriptoEn, SerialEn, BatchEn;
        public int isUsed;
        public int isCheck;
        public int GlobalCount; // глобальный порядковый номер, не использовать!!!
        /// <summary>
        /// Each sNN field holds an AI payload as text without the two-digit AI. An empty string
        /// means the AI was absent, and the checks in TryDecodeCsvCode test for the empty string.
        /// </summary>
        public string s01_GTIN = "", s01_GTIN_2 = "", s21_SN = "", s10_Batch = "";
        public string s11_ProdDay = "", s17_LifeDay = "", s37_Qnt = "", s3103_Wegth = "", s91_CriptoKey = "";
        public string s92_CriptoTail = "", s93_CriptoCode = "", s99_User = "", s8005 = "";
        public string FullContent = "";
        public GS1_Content()
        {
        }
        public GS1_Content(string _fullContent)
        {
            FullContent = _fullContent;
        }
        public GS1_Content(int _globalCount)
        {
            GlobalCount = _globalCount;
        }
        /// <summary>
        /// With isTest true, fixed serial and crypto code values are filled. With false, every
        /// field keeps its default.
        /// </summary>
        public GS1_Content(bool isTest)
        {
            if (isTest)
            {
                s21_SN = "gRU65hfc";
                s93_CriptoCode = "efgh";
            }
        }
        public object Clone()//копия класса, для последующего редактирования
        {
            return this.MemberwiseClone();
        }
        public GS1_Content Copy()
        {
            return (GS1_Content)this.Clone();
        }

        /// <summary>
        /// Accepts three layouts. It succeeds only with a GTIN, a non-empty serial, and either AI
        /// 93 or both 91 and 92. gs1 is never null on return; on false it holds whatever was
        /// decoded so far. The csvIdx arguments are positions inside the text that follows 01, the
        /// GTIN and 21, and only the raw layout reads them.
        /// </summary>
        public static bool TryDecodeCsvCode(string sdata, out GS1_Content gs1, int csvIdx91 = -1, int csvIdx92 = -1, int csvIdx93 = -1)
        {
            gs1 = new GS1_Content();
            if (string.IsNullOrWhiteSpace(sdata)) return false;
            sdata = sdata.Trim();
            // ---------- (AI)-формат интернет-магазина: "(AI)значение(AI)значение..." ----------
            // Примеры: "(01)04660017887612(21)TEST1234567" или "(01)04660017887612(21)TEST1234567(91)key(92)tail"
            if (sdata.StartsWith("(", StringComparison.Ordinal))
            {
                // Собираем AI'и в список, потом склеиваем через GS1-разделитель и парсим DecodeGS1
                var aiParts = new System.Collections.Generic.List<string>();
                // Example: (01)04600000000001(21)AB12(93)xyzw becomes the parts 0104600000000001,
                // 21AB12 and 93xyzw. Joined with GS, DecodeGS1 reads them as GTIN, serial and
                // code.
                int p = 0;
                while (p < sdata.Length)
                {
                    // Each part must start exactly at an opening bracket, with a non-empty
                    // all-digit AI before the closing one, or the whole input is rejected. A value
                    // runs up to the next opening bracket or the end, so a bracket inside a value
                    // starts a new part.
                    if (sdata[p] != '(') return false;
                    int closePIdx = sdata.IndexOf(')', p + 1);
                    if (closePIdx <= p + 1) return false;
                    string ai = sdata.Substring(p + 1, closePIdx - p - 1);
                    foreach (char ch0 in ai) if (!char.IsDigit(ch0)) return false;
                    int nextPIdx = sdata.IndexOf('(', closePIdx + 1);
                    string value = nextPIdx < 0 ? sdata.Substring(closePIdx + 1) : sdata.Substring(closePIdx + 1, nextPIdx - closePIdx - 1);
                    aiParts.Add(ai + value);
                    p = nextPIdx < 0 ? sdata.Length : nextPIdx;
                }
                // An empty value gives a two-character part such as 21. DecodeGS1 skips that part,
                // so the AI stays empty and validation fails.
                gs1 = DecodeGS1(string.Join((char)29, aiParts));
                bool has93p = gs1.s93_CriptoCode != "";
                bool has9291p = gs1.s91_CriptoKey != "" && gs1.s92_CriptoTail != "";
                return gs1.s01_GTIN != "" && gs1.s21_SN != "" && (has93p || has9291p);
            }
            // ---------- GS1 DataMatrix с FNC1 ----------
            if (sdata.IndexOf((char)29) >= 0)
            {
                gs1 = DecodeGS1(sdata);
                bool has93 = gs1.s93_CriptoCode != "";
                bool has9291 = (gs1.s91_CriptoKey != "" && gs1.s92_CriptoTail != "");
                return gs1.s01_GTIN != "" && gs1.s21_SN != "" && (has93 || has9291);
            }
            // ---------- Сырой код: 01(14) + 21 + "91"..."92"... и/или + "93"... ----------
            if (sdata.Length < 18 || !sdata.StartsWith("01", StringComparison.Ordinal)) return false;
            string gtin = sdata.Substring(2, 14);
            foreach (char c in gtin) if (!char.IsDigit(c)) return false;
            string rest = sdata.Substring(16);
            if (!rest.StartsWith("21", StringComparison.Ordinal)) return false;
            gs1.s01_GTIN = gtin;
            rest = rest.Substring(2); // serial + ("91"+key+"92"+tail) + ("93"+code)
            // Якорные позиции: приоритет явно переданных CSV-индексов, иначе авто-поиск первого по коду.
            // Находим "91"/"93".
            int idx91 = csvIdx91 >= 0 ? csvIdx91 : rest.IndexOf("91", StringComparison.Ordinal);
            int idx92 = csvIdx92;
            int idx93 = csvIdx93 >= 0 ? csvIdx93 : rest.IndexOf("93", StringComparison.Ordinal);
            // Проверяем, что "91" есть, только если он перед "93", иначе — это код-тэг без ключа
            if (idx91 > 0 && (idx93 < 0 || idx91 < idx93))
            {
                gs1.s21_SN = rest.Substring(0, idx91);
                // "92" после начала key-поля
                if (idx92 < 0) idx92 = rest.IndexOf("92", idx91 + 2, StringComparison.Ordinal);
                // The key must have at least one character and 92 must lie inside rest, or the
                // input is rejected. Example: rest ABC91K192TT gives idx91 3 and idx92 7 (searched
                // from 5), so the serial is ABC, the key is K1, and with no 93 the tail is TT.
                if (idx92 <= idx91 + 2 || idx92 >= rest.Length) return false;
                gs1.s91_CriptoKey = rest.Substring(idx91 + 2, idx92 - idx91 - 2);
                // An auto-found 93 that falls inside the key or overlaps the 92 is searched for
                // again after the start of the tail. A 93 given as a CSV index is kept as is.
                if (csvIdx93 < 0 && idx93 >= 0 && idx93 < idx92 + 2) idx93 = rest.IndexOf("93", idx92 + 2, StringComparison.Ordinal);
                // The tail then runs up to 93 and the code takes the rest. Without a later 93, the
                // tail takes the whole remainder.
                if (idx93 >= idx92 + 2)
                {
                    gs1.s92_CriptoTail = rest.Substring(idx92 + 2, idx93 - idx92 - 2);
                    gs1.s93_CriptoCode = rest.Substring(idx93 + 2);
                }
                else gs1.s92_CriptoTail = rest.Substring(idx92 + 2);
            }
            else if (idx93 > 0)
            {
                gs1.s21_SN = rest.Substring(0, idx93);
                gs1.s93_CriptoCode = rest.Substring(idx93 + 2);
            }
            else
            {
                return false;
            }

            // The GTIN is not checked again here because the raw form already required fourteen
            // digits.
            bool has93b = gs1.s93_CriptoCode != "";
            bool has9291b = (gs1.s91_CriptoKey != "" && gs1.s92_CriptoTail != "");
            return gs1.s21_SN != "" && (has93b || has9291b);
        }
        /// <summary>
        /// Splits on GS (char 29) and reads AIs from the front of each segment. Fixed-length AIs
        /// (01, 11, 17, 31xx) let the loop continue on the rest of the segment. Variable-length AIs
        /// (21, 10, 37, 91, 92, 93, 99, 8005) take the rest of the segment and end it. Unknown AIs, and
        /// segments of two characters or fewer, are dropped without an error.
        /// </summary>
        public static GS1_Content DecodeGS1(string sdata)
        {
            var crest = new GS1_Content();
            var sd = sdata.Split((char)29);
            for (var q = 0; q < sd.Length; q++)
            {
                var sdtemp = sd[q];
                while (sdtemp.Length > 2)
                {
                    string dt = sdtemp.Substring(0, 2);
                    switch (dt)
                    {
                        case "01":
                            // A segment too short for 01 plus fourteen characters is dropped whole
                            // instead of being read partially. AIs 11 and 17 do the same below
                            // eight characters. The fourteen characters are not checked to be
                            // digits.
                            if (sdtemp.Length < 16) 
                            {                                 
                                sdtemp = "";
                                break;
                            }
                            crest.s01_GTIN = sdtemp.Substring(2, 14);
                            sdtemp = sdtemp.Substring(16, sdtemp.Length - 16);
                            break;
                        case "21":
                            crest.s21_SN = sdtemp.Substring(2, sdtemp.Length - 2);
                            sdtemp = "";
                            break;
                        case "10":
                            crest.s10_Batch = sdtemp.Substring(2, sdtemp.Length - 2);
                            sdtemp = "";
                            break;
                        case "37":
                            crest.s37_Qnt = sdtemp.Substring(2, sdtemp.Length - 2);
                            sdtemp = "";
                            break;
                        case "91":
                            crest.s91_CriptoKey = sdtemp.Substring(2, sdtemp.Length - 2);
                            sdtemp = "";
                            break;
                        case "92":
                            crest.s92_CriptoTail = sdtemp.Substring(2, sdtemp.Length - 2);
                            sdtemp = "";
                            break;
                        case "93":
                            crest.s93_CriptoCode = sdtemp.Substring(2, sdtemp.Length - 2);
                            sdtemp = "";
                            break;
                        case "99":
                            crest.s99_User = sdtemp.Substring(2, sdtemp.Length - 2);
                            sdtemp = "";
                            break;
                        case "11":
                            if (sdtemp.Length < 8) 
                            {                                 
                                sdtemp = "";
                                break;
                            }
                            crest.s11_ProdDay = sdtemp.Substring(2, 6);
                            sdtemp = sdtemp.Substring(8, sdtemp.Length - 8);
                            break;
                        case "17":
                            if (sdtemp.Length < 8) 
                            {                                 
                                sdtemp = "";
                                break;
                            }
                            crest.s17_LifeDay = sdtemp.Substring(2, 6);
                            sdtemp = sdtemp.Substring(8, sdtemp.Length - 8);
                            break;
                        case "80":
                            //если длина строки > 4, то получаем подстроку (2 символа со 2й позиции)
                            //и далее проверяем, что эта подстрока соответствует значению "05". Если
                            //оба условия выполняются, то берём остаток строки
                            if ((sdtemp.Length > 4) && (sdtemp.Substring(2, 2) == "05"))
                            {
                                crest.s8005 = sdtemp.Substring(4);
                            }
                            sdtemp = "";
                            break;
                        // 31xx takes six characters after the four-digit AI. 3103 is stored as is,
                        // and 3102 gets a 0 appended so both end on the same scale: 3102 with
                        // 001234 becomes 0012340, the same integer 12340 as 3103 with 012340.
                        // Other 31xx codes use up ten characters but leave s3103_Wegth unchanged.
                        case "31":
                            if (sdtemp.Length < 10) sdtemp = "";
                            else
                            {
                                if (sdtemp.Substring(2, 2) == "03")
                                    crest.s3103_Wegth = sdtemp.Substring(4, 6);
                                else if (sdtemp.Substring(2, 2) == "02") crest.s3103_Wegth = sdtemp.Substring(4, 6) + "0";
                                sdtemp = sdtemp.Substring(10, sdtemp.Length - 10);
                            }
                            // Weight is recomputed from the stored text on every 31 AI, including
                            // the short-segment case. It is -1 when the text is empty or not a
                            // number.
                            int ww = 0;
                            if (int.TryParse(crest.s3103_Wegth, out ww)) crest.Weight = ww;
                            else crest.Weight = -1;
                            break;
                        default:
                            sdtemp = "";
                            break;
                    }
                }
            }


            return crest;
        }
        /// <summary>
        /// Builds sample content from the product's GTIN, used for both GTIN fields, with fixed
        /// batch, dates, weight, user and 8005 texts. With isQS, the serial gets seven and the
        /// crypto code four random characters from ! to }, because Random.Next excludes its upper
        /// bound 126. Otherwise the serial is 00000 and no crypto AI is set. Weight stays 0,
        /// because only DecodeGS1 sets it.
        /// </summary>
        public static GS1_Content GetTestData(ProductionClass prod, bool isQS)
        {
            var rnd = new Random();
            var ret = new GS1_Content();
            //------
            ret.s01_GTIN = ret.s01_GTIN_2 = prod.GTIN;
            ret.s10_Batch = "345";
            ret.s11_ProdDay = "211221";
            ret.s17_LifeDay = "220622";
            ret.s3103_Wegth = "003456";
            ret.s99_User = "user";
            ret.s8005 = "test";
            if (isQS)
            {
                string data = "";
                for (int i = 0; i < 7; i++)
                {
                    char ch = (char)rnd.Next(33, 126);
                    data += ch;
                }
                ret.s21_SN = data;
                data = "";
                for (int i = 0; i < 4; i++)
                {
                    char ch = (char)rnd.Next(33, 126);
                    data += ch;
                }
                ret.s93_CriptoCode = data;
            }
            else
            {
                ret.s21_SN = "00000";
            }
            return ret;
        }
    }
    #endregion 
}
