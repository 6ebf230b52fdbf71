/*
 * Builds an XML upload document as an ordered list of text lines kept in one private list: each
 * method appends its lines to it, and GetData returns them as an array. There are two document
 * shapes. XmlUploadStart opens an introduce_rf root, which the caller fills with XmlUploadCaption,
 * XmlUploadProdListStart, one XmlUploadProductAdd per code and XmlUploadProdListStop, and
 * XmlUploadStop then closes it. XmlBoxUploadStart opens the unit_pack and Document elements, which
 * XmlUploadCodeAdd fills and XmlBoxUploadStop closes. Nothing checks this order, so the caller
 * must keep it for the tags to nest. Each Start method clears the list, so one instance holds one
 * document at a time.
 */
using System;
using System.Collections.Generic;
using lable_redo_v4;
using static lable_redo_v4.Settings;

namespace Common
{
    class XmlDataMatrix
    {
        /// <summary>
        /// Returns a new array holding the lines written so far; later appends do not change an
        /// array already returned.
        /// </summary>
        public string[] GetData()
        {
            return dataOut.ToArray();
        }

        /// <summary>
        /// Clearing first discards the previous document, so lines from an earlier export do not
        /// end up in this one.
        /// </summary>
        public bool XmlUploadStart()
        {
            try
            {
                dataOut.Clear();
                dataOut.Add("<introduce_rf version=\"6\">");
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Clears the list and writes the unit_pack and Document opening tags, both stamped with
        /// dt; it always returns true.
        /// </summary>
        public bool XmlBoxUploadStart(DateTime dt)
        {
            dataOut.Clear();
            // The date and time text follow the current culture's short date and long time
            // patterns, so the same dt renders differently under other regional settings.
            dataOut.Add(string.Format("<unit_pack version = \"1\"  file_date_time = \"{0} {1}\" VerForm = \"1.03\" document_id = \"\" >", dt.ToShortDateString(),dt.ToLongTimeString()));
            dataOut.Add(string.Format("<Document document_number = \"\" operation_date_time = \"{0} {1}\"  >", dt.ToShortDateString(), dt.ToLongTimeString()));

            return true;
        }
        public bool XmlBoxUploadStop()
        {
            dataOut.Add("</Document>");
            dataOut.Add("</unit_pack>");
            return true;
        }

        public bool XmlUploadStop()
        {
            try
            {
                dataOut.Add("</introduce_rf>");
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Writes the same INN from mParam into three participant elements, plus today's date from
        /// the shared converter as production_date.
        /// </summary>
        public bool XmlUploadCaption(Settings mParam,int Batch) 
        {
            try
            {
                dataOut.Add(string.Format("<trade_participant_inn>{0}</trade_participant_inn>", mParam.INN));
                dataOut.Add(string.Format("<producer_inn>{0}</producer_inn>", mParam.INN));
                dataOut.Add(string.Format("<owner_inn>{0}</owner_inn>", mParam.INN));
                dataOut.Add(string.Format("<production_date>{0}</production_date>",ShildConverter.DataConvert.GetDateTextNow(false)));
                dataOut.Add("<production_order>OWN_PRODUCTION</production_order>");


                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool XmlUploadProdListStart()
        {
            try
            {
                dataOut.Add("<products_list>");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool XmlUploadProdListStop()
        {
            try
            {
                dataOut.Add("</products_list>");
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Appends one product element per call. The ki element carries the raw code, and a cis
        /// element is added only when the code has gs1 data. An exception is logged and reported as
        /// false, and some lines of this product may already have been appended by then.
        /// </summary>
        public bool XmlUploadProductAdd(DMatrixClass dmc)
        {
            try
            {
                dataOut.Add("<product>");
                dataOut.Add(string.Format("<ki><![CDATA[{0}]]></ki>", dmc.Code));
                if (dmc.gs1 != null)
                {
                    // Rebuilds the code text from GS1 application identifier 01 followed by the
                    // GTIN and 21 followed by the serial; for example, GTIN g and serial s give
                    // 01g21s.
                    dataOut.Add(string.Format("<cis><![CDATA[01{0}21{1}]]></cis>", dmc.gs1.s01_GTIN, dmc.gs1.s21_SN));
                }
                dataOut.Add(string.Format("<production_date>{0}</production_date>", ShildConverter.DataConvert.GetDateTextNow(false)));
                dataOut.Add("</product>");


                return true;
            }
            catch (Exception ex)
            {
                Logging.LogCatch(ex, "XmlUploadProductAdd");
                return false;
            }
        }

        /// <summary>
        /// Box variant: writes only a cis element with the raw code, without ki or production_date.
        /// </summary>
        public bool XmlUploadCodeAdd(DMatrixClass dmc)
        {
            try
            {
                dataOut.Add("<product>");
                
                    dataOut.Add(string.Format("<cis><![CDATA[{0}]]></cis>", dmc.Code));

                dataOut.Add("</product>");


                return true;
            }
            catch (Exception ex)
            {
                Logging.LogCatch(ex, "XmlUploadCodeAdd");
                return false;
            }
        }

        /// <summary>
        /// Buffer shared by all methods; the Start methods clear it and the others append in call
        /// order.
        /// </summary>
        private List<string> dataOut = new List<string>();
    }
}
