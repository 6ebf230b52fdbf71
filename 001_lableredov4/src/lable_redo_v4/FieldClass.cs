/*
 * Describes one printable element of a label. It holds a type, the Xmm, Ymm, Wmm and Hmm placement
 * values, font settings, text content and optional image bytes, plus flags that track editing
 * state. The typed constructor fills in a display name and starting content for each type. Clone,
 * Copy and CopyList produce copies, and the Copy path gives each copy an image array separate from
 * the source. Compare and CompareImage decide whether two instances carry the same stored values,
 * with image bytes checked one by one. GetFieldName maps a FieldTypes value to a display label.
 */
using Common;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace lable_redo_v4
{
    [Serializable]
    public class FieldClass : ICloneable
    {

        public long id=0;
        public Guid UniqueId = Guid.Empty;
        public FieldTypes fType = FieldTypes.None;
        public int Addin = 5;
        public long ShildID = 0;
        public int isUse = 1;

        public Guid ShildUUID = Guid.Empty;
        public Guid ImageUUID = Guid.Empty;

        public string Name = "";
        public int Xmm = 5;
        public int Ymm = 5;
        public int Wmm = 5;
        public int Hmm = 5;
        public int Angle = 0;
        public string sFormat = "";
        public int FontId = 0;
        public int FontSize = 10;
        public string FontName = "";
        public string Content = "";
        public char GogexFont = 'A';

        public byte[] image=null;
        public string imageName = "";

        public bool isUpdate = false;
        public bool isImageUpdate = false;
        public bool isDeleted = false;
        public bool isSelected = false;

        public int InnerIndex= -1;
        public int GlobalIndex= -1;

        public FieldClass()
        {

        }

        /// <summary>
        /// Starts from the field initializers, then sets a display name and starting content for
        /// the given type; the Reserv types and None fall to the default branch. Only BarCode
        /// changes FontSize, to 1; every other type keeps 10.
        /// </summary>
        public FieldClass(FieldTypes _type,long _ShildId)
        {
            fType = _type;
            ShildID = _ShildId;

            switch (_type)
            {
                case FieldTypes.BarCode:
                    Name = "Поле штрих-кода";
                    Content = "";
                    FontSize = 1;
                    break;
                case FieldTypes.Image:
                    Name = "Изображение";
                    Content = "";
                    break;
                case FieldTypes.Text:
                    Name = "Текстовое поле";
                    Content = "Введите текст";
                    break;
                case FieldTypes.Box:
                    Name = "Текстовая область";
                    Content = "Введите текст...";
                    break;
                case FieldTypes.Data:
                    Name = "Поле даты и времени";
                    Content = "D-M-Y";
                    break;
                case FieldTypes.Graph:
                    Name = "Графическое поле";
                    Content = "";
                    break;
                default:
                    Name = "Новое поле";
                    Content = "";
                    break;
            }
            // Applied after the switch, so every type, barcode and image included, gets this font
            // name and is marked in use.
            FontName = "ARIAL";
            isUse = 1;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public static FieldClass Clone(FieldClass st)
        {
            return (FieldClass)st.Clone();
        }
        public FieldClass Copy()
        {
            return Copy(false);
        }
        /// <summary>
        /// MemberwiseClone copies every field, so without the step below the copy would share the
        /// image array and an edit to one would show in the other. With isReset the copy loses its
        /// ShildID link, which becomes 0, and an Image field also gets Addin 0.
        /// </summary>
        public FieldClass Copy(bool isReset)
        {
            FieldClass fC = (FieldClass)this.Clone();
            if (image != null)
            {
                // ToArray allocates a new byte array, which makes the copy's image independent of
                // this one.
                fC.image = image.ToArray<byte>();
            }

            if (isReset)
            {
                fC.ShildID = 0;
                if(fC.fType == FieldTypes.Image)
                {
                    fC.Addin = 0;
                }
            }
            return fC;
        }

        /// <summary>
        /// A null source gives an empty list; otherwise each element is copied with Copy(), which
        /// keeps ShildID as it is.
        /// </summary>
        public static List<FieldClass> CopyList(List<FieldClass> lpc)
        {
            List<FieldClass> fcs = new List<FieldClass>();
            if (lpc != null)
            {
                foreach (var st in lpc)
                {
                    fcs.Add(st.Copy());
                }
            }
            return fcs;
        }

        /// <summary>
        /// Returns this field's own id, not a list position, when any element of pdi has the same
        /// id, and -1 otherwise. For example, with id 7 and a list holding ids 3 and 7, it returns
        /// 7.
        /// </summary>
        public long GetIdIndex(List<FieldClass> pdi)
        {
            foreach (FieldClass prd in pdi)
            {
                if (prd.id == id)
                {
                    return id;
                }
            }
            return -1;
        }

        /// <summary>
        /// The four Reserv values share one label, and None or any unlisted value gives an empty
        /// string.
        /// </summary>
        public static string GetFieldName(FieldTypes ftpe)
        {
            switch (ftpe)
            {
                case FieldTypes.None: return "";
                case FieldTypes.Text: return "Текст";
                case FieldTypes.Box: return "Текстовая область";
                case FieldTypes.Data: return "Дата и время";
                case FieldTypes.Reserv1: return "Резерв";
                case FieldTypes.BarCode: return "Штрих-код";
                case FieldTypes.Image: return "Изображение";
                case FieldTypes.Reserv2: return "Резерв";
                case FieldTypes.Reserv3: return "Резерв";
                case FieldTypes.Reserv4: return "Резерв";
                case FieldTypes.Graph: return "Линии";

                default: return "";
            }
        }
        public string GetFieldName()
        {
            return GetFieldName(fType);
        }


        /// <summary>
        /// Returns false at the first member that differs. Members not checked here never make two
        /// fields unequal: UniqueId, ShildUUID, ImageUUID, FontId, GogexFont, isImageUpdate,
        /// isSelected, InnerIndex and GlobalIndex. Images go through CompareImage last.
        /// </summary>
        public bool Compare(FieldClass sdf)
        {
            if (sdf.id != id)
            {
                return false;
            }
            if (sdf.fType != fType)
            {
                return false;
            }
            if (sdf.Addin != Addin)
            {
                return false;
            }
            if (sdf.ShildID != ShildID)
            {
                return false;
            }
            if (sdf.isUse != isUse)
            {
                return false;
            }
            if (sdf.Name != Name)
            {
                return false;
            }
            if (sdf.Xmm != Xmm)
            {
                return false;
            }
            if (sdf.Ymm != Ymm)
            {
                return false;
            }
            if (sdf.Wmm != Wmm)
            {
                return false;
            }
            if (sdf.Hmm != Hmm)
            {
                return false;
            }
            if (sdf.Angle != Angle)
            {
                return false;
            }
            if (sdf.sFormat != sFormat)
            {
                return false;
            }
            if (sdf.FontSize != FontSize)
            {
                return false;
            }
            if (sdf.FontName != FontName)
            {
                return false;
            }
            if (sdf.Content != Content)
            {
                return false;
            }
            if (sdf.isUpdate != isUpdate)
            {
                return false;
            }
            if (sdf.isDeleted != isDeleted)
            {
                return false;
            }

            if(!CompareImage(sdf))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Two missing images count as equal, and one missing image counts as a difference.
        /// imageName is compared only once both arrays exist with the same length, so two fields
        /// without images match even when their imageName values differ.
        /// </summary>
        public bool CompareImage(FieldClass sdf)
        {
            if(sdf.image==null && this.image == null)
            {
                return true;
            }
            if(sdf.image == null || this.image == null)
            {
                return false;
            }
            if(sdf.image.Length != this.image.Length)
            {
                return false;
            }
            if (sdf.imageName != this.imageName)
            {
                return false;
            }
            for(int i = 0;i<image.Length;i++)
            {
                if (sdf.image[i] != this.image[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
