/*
 * Defines the label layout type ShildClass, the index holder CurrentIndex and the DBVersion
 * version pair. ShildClass owns a list of FieldClass elements. Copy with isCopyFields true and
 * CopyList also copy these fields, each through FieldClass.Copy, so image bytes are duplicated.
 * Compare and Fill cover the same eleven members, so a label overwritten from another with Fill is
 * then found equal to it by Compare.
 */
using Avalonia.Controls;

using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Common;
using Avalonia.Controls.Platform;
using static System.Net.Mime.MediaTypeNames;
using Avalonia.Threading;
using static lable_redo_v4.Settings;
using ReactiveUI;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace lable_redo_v4
{
    /// <summary>
    /// Current selection positions plus a change flag; the constructors fill only positions and
    /// leave isChanged false.
    /// </summary>
    public class CurrentIndex
    {
        public int iField=0;
        public int iImage = 0;
        public int iProds = 0;
        public int iShild = 0;
        public int iPrinter = 0;
        public int iIntegration = 0;
        public bool isChanged = false;
        public CurrentIndex() { }
        /// <summary>
        /// Sets iField, iImage, iProds and iShild from the first four arguments; iPrinter and
        /// iIntegration keep 0.
        /// </summary>
        public CurrentIndex(int _if, int _ii, int _ip, int _is, int _ipp)
        {
            iField = _if;
            iImage = _ii;
            iProds = _ip;
            iShild = _is;
        }
        /// <summary>
        /// Like the five-argument form, but also sets iPrinter from the fifth argument;
        /// iIntegration still keeps 0.
        /// </summary>
        public CurrentIndex(int _if, int _ii, int _ip, int _is, int _ipp,int _iin)
        {
            iField = _if;
            iImage = _ii;
            iProds = _ip;
            iShild = _is;
            iPrinter = _ipp;
        }
    }



    
        /// <summary>
        /// A label layout: size values, printer link, state flags and the fields placed on it.
        /// </summary>
        [System.Serializable]
    public class ShildClass : ICloneable
    {
   

        public long id = 0;
        public Guid UniqueId = Guid.Empty;
        public int shildWidth = 50;
        public int shildHeight = 40;
        public int shildGap = 3;
        public int shildWidthPt = 400;
        public int shildHeightPt = 320;
        public string fileName = "";
        public string shildName = "";
        public int isUse = 1;
        public long PrinterID = 0;
        public string PrinterName = "";
        public bool isUpdate = false;
        public bool isDeleted = false;
        public bool isSelected = false;

        public List<FieldClass> Fields = new List<FieldClass>();

        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public static ShildClass Clone(ShildClass st)
        {
            return (ShildClass)st.Clone();
        }
        /// <summary>
        /// The member-wise clone would share the Fields list, so it is always replaced by a new
        /// list. With isCopyFields true and fields present, each field is copied; otherwise the
        /// copy has no fields. For example, a label with 3 fields copied with false keeps its size
        /// and name but has 0 fields.
        /// </summary>
        public ShildClass Copy(bool isCopyFields)
        {
            ShildClass shildOut = (ShildClass)this.Clone();
            shildOut.Fields = new List<FieldClass>();

            if (isCopyFields && this.Fields != null && this.Fields.Count > 0)
            {
                foreach (var f1 in this.Fields)
                {
                    shildOut.Fields.Add(f1.Copy());
                }
            }

            return shildOut;
        }

        /// <summary>
        /// A null source gives an empty list; each label is copied together with its fields.
        /// </summary>
        public static List<ShildClass> CopyList(List<ShildClass> lpc)
        {
            List<ShildClass> lpo = new List<ShildClass>();
            if (lpc != null)
            {
                foreach (var st in lpc)
                {
                    lpo.Add(st.Copy(true));
                }
            }
            return lpo;
        }


        /// <summary>
        /// As in FieldClass, returns the label's own id when any list element shares it, and -1
        /// otherwise; the result is not a position.
        /// </summary>
        public long GetIdIndex(List<ShildClass> pdi)
        {
            foreach (ShildClass prd in pdi)
            {
                if (prd.id == id)
                {
                    return id;
                }
            }
            return -1;
        }


        /// <summary>
        /// Checks eleven members and stops at the first difference. UniqueId, PrinterName,
        /// isUpdate, isSelected and Fields are not compared, so two labels with different fields
        /// can still be equal.
        /// </summary>
        public bool Compare(ShildClass shc)
        {
            if (id != shc.id)
            {
                return false;
            }
            if (shildWidth != shc.shildWidth)
            {
                return false;
            }
            if (shildHeight != shc.shildHeight)
            {
                return false;
            }
            if (shildGap != shc.shildGap)
            {
                return false;
            }
            if (shildWidthPt != shc.shildWidthPt)
            {
                return false;
            }
            if (shildHeightPt != shc.shildHeightPt)
            {
                return false;
            }
            if (fileName != shc.fileName)
            {
                return false;
            }
            if (shildName != shc.shildName)
            {
                return false;
            }
            if (PrinterID != shc.PrinterID)
            {
                return false;
            }
            if (isUse != shc.isUse)
            {
                return false;
            }
            if (isDeleted != shc.isDeleted)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Copies exactly the members that Compare checks, so a.Fill(b) followed by a.Compare(b)
        /// returns true. Fields, UniqueId, PrinterName, isUpdate and isSelected keep their current
        /// values.
        /// </summary>
        public void Fill(ShildClass shc)
        {
            id = shc.id;
            shildWidth = shc.shildWidth;
            shildHeight = shc.shildHeight;
            shildGap = shc.shildGap;
            shildWidthPt = shc.shildWidthPt;
            shildHeightPt = shc.shildHeightPt;
            fileName = shc.fileName;
            shildName = shc.shildName;
            PrinterID = shc.PrinterID;
            isUse = shc.isUse;
            isDeleted = shc.isDeleted;
        }
        /// <summary>
        /// Returns one new FieldClass per Image field, in list order, each carrying only imageName;
        /// every other member holds the FieldClass defaults, so the results are not the stored
        /// fields themselves.
        /// </summary>
        public List<FieldClass> GetImageFields()
        {
            List<FieldClass> fc = new List<FieldClass>();
            foreach (FieldClass field in Fields)
            {
                if (field.fType == FieldTypes.Image)
                {
                    FieldClass fcF = new FieldClass();
                    fcF.imageName = field.imageName;
                    fc.Add(fcF);
                }
            }
            return fc;
        }
    }

    /// <summary>
    /// Version and revision pair; both members are ints, so the member-wise copy is complete.
    /// </summary>
    public class DBVersion: ICloneable
    {
        public int Version = 0;
        public int Revision = 0;

        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public static DBVersion Clone(DBVersion st)
        {
            return (DBVersion)st.Clone();
        }
        public DBVersion Copy()
        {
            return (DBVersion)this.Clone();
        }
    }

}
