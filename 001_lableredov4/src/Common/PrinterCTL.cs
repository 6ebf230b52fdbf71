/*
 * Defines the placeholder tokens that label fields can contain and how they are classified, plus a
 * plain counter record. Each FieldMarkers.Marker pairs a display description with a token such as
 * "&gtin&", the data source that supplies its value (MarkerSource), and a bit mask of field kinds
 * it may appear in (MarkerApply). The static Markers table is the catalogue, and GetMarkerApply
 * and GetMarkerSource filter a marker list by kind or by source into a new list in input order.
 * CriptoStatistic carries five integer counts with no behaviour of its own.
 */
using System.Collections.Generic;

namespace Common
{
    public class CriptoStatistic
    {
        public int All;
        public int Used;
        public int Checked;
        public int Free;
        public int NeedToUpload;
    }

    /// <summary>
    /// Groups the marker type, its two enums and the static catalogue.
    /// </summary>
    public class FieldMarkers
    {
        /// <summary>
        /// Defaults: empty value and description, Source Unknown (the enum's zero value), length
        /// flag on, Apply All.
        /// </summary>
        public class Marker
        {
            public string value = "";
            public MarkerSource Source;
            public string description = "";
            public bool isLengthEnable = true;
            public MarkerApply Apply = MarkerApply.All;
            public Marker()
            {

            }

            /// <summary>
            /// Apply stays All with this overload.
            /// </summary>
            public Marker(string _desc, string _val, bool _isLenEn, MarkerSource _source)
            {
                value = _val;
                description = _desc;
                isLengthEnable = _isLenEn;
                Source = _source;
            }
            /// <summary>
            /// The length flag is forced on and Apply stays All.
            /// </summary>
            public Marker(string _desc, string _val, MarkerSource _source)
            {
                value = _val;
                description = _desc;
                isLengthEnable = true;
                
                Source = _source;
            }
            /// <summary>
            /// The only constructor that narrows Apply; the catalogue uses it for tokens that must
            /// not reach every field kind.
            /// </summary>
            public Marker(string _desc, string _val, bool _isLenEn, MarkerApply _apply, MarkerSource _source)
            {
                value = _val;
                description = _desc;
                isLengthEnable = _isLenEn;
                Apply = _apply;
                Source = _source;
            }

            /// <summary>
            /// Keeps markers whose Apply shares at least one bit with _apply. Example: GTIN markers
            /// have All &amp; ~Ean8 = 0xFFEF, so a BarCode query (0x4) keeps them and an Ean8 query
            /// (0x10) drops them, while Text|TextBar markers (0x3) are dropped for BarCode. A None
            /// query, or a marker whose Apply is None, never matches.
            /// </summary>
            public static List<Marker> GetMarkerApply(List<Marker> _markers, MarkerApply _apply)
            {
                List<Marker> ret = new List<Marker>();

                foreach (var mrk in _markers)
                {

                    if ((mrk.Apply & _apply) != 0)
                    {
                        ret.Add(mrk);
                    }
                }

                return ret;
            }
            /// <summary>
            /// Exact equality on Source; the input list is not modified.
            /// </summary>
            public static List<Marker> GetMarkerSource(List<Marker> _markers, MarkerSource _source)
            {
                List<Marker> ret = new List<Marker>();

                foreach (var mrk in _markers)
                {

                    if (mrk.Source == _source)
                    {
                        ret.Add(mrk);
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Used as bit flags, combined with | and tested with &amp;. Text, TextBar, BarCode and
        /// Ean8 are single bits, and All sets every bit up to 0xFFFF, so it contains each of them.
        /// </summary>
        public enum MarkerApply
        {
            None = 0, // 000 (Не выбрано)
            Text = 0x00001, // 1 (Текст)
            TextBar = 0x00002, // 2 (Текст с обводкой)
            BarCode = 0x00004, // 4 (Штрих-код)
            Ean8 = 0x00010,
            All = 0xFFFF //Все маркер
        }
        /// <summary>
        /// Plain values compared by equality in GetMarkerSource, not combined as flags.
        /// </summary>
        public enum MarkerSource
        {
            Unknown = 0,
            Production = 1,
            Order = 2,
            Staff = 3,
            Counts = 4,
            Weigth = 5,
            QS = 6,
            Data = 7,
        }

        /// <summary>
        /// The catalogue order is the order the filters return. Every token starts and ends with
        /// '&amp;', so tokens with a shared start such as &amp;gtin&amp; and &amp;gtin2&amp; stay
        /// distinct strings. Entries built with the shorter constructors get Apply All, and GTIN
        /// tokens exclude Ean8. Free-text ones such as name, composition, order name, customer and
        /// GSP are limited to Text and TextBar. Every MarkerSource.Data entry has the length flag
        /// off.
        /// </summary>
        public static Marker[] Markers =
            {
                                new Marker("GTIN товара", "&gtin&", true, MarkerApply.All & ~MarkerApply.Ean8, MarkerSource.Production),
                                new Marker("Дополнительный GTIN товара", "&gtin2&", true, MarkerApply.All & ~MarkerApply.Ean8, MarkerSource.Production),
                                new Marker("GTIN задания", "&gtin_заказа&", true, MarkerApply.All & ~MarkerApply.Ean8, MarkerSource.Order),
                                new Marker("Наименование товара", "&наименование&", false, MarkerApply.Text| MarkerApply.TextBar, MarkerSource.Production),
                                new Marker("Состав товара", "&состав&", false, MarkerApply.Text | MarkerApply.TextBar, MarkerSource.Production),
                                new Marker("Цена", "&цена&"  ,MarkerSource.Production),
                                new Marker("Тара", "&тара&" ,MarkerSource.Production),
                                new Marker("Тара короба", "&таракороб&" ,MarkerSource.Production),
                                new Marker("PLU товара", "&plu&" ,MarkerSource.Production),
                                new Marker("Номер линии", "&линия&" ,MarkerSource.Unknown),
                                new Marker("Доп поле №1","&поле1&" ,MarkerSource.Production),
                                new Marker("Доп поле №2","&поле2&" ,MarkerSource.Production),
                                new Marker("Доп поле №3","&поле3&" ,MarkerSource.Production),
                                new Marker("Доп поле №4","&поле4&" ,MarkerSource.Production),
                                new Marker("Доп поле №5","&поле5&" ,MarkerSource.Production),
                                new Marker("Доп поле №6","&поле6&" ,MarkerSource.Production),
                                new Marker("Доп поле №7","&поле7&" ,MarkerSource.Production),
                                new Marker("Доп поле №8","&поле8&" ,MarkerSource.Production),
                                new Marker("Доп поле №9","&поле9&" ,MarkerSource.Production),
                                new Marker("Доп поле №10","&поле10&" ,MarkerSource.Production),
                                new Marker("Доп поле №11","&поле11&" ,MarkerSource.Production),
                                new Marker("Доп поле №12","&поле12&" ,MarkerSource.Production),
                                new Marker("Доп поле №13","&поле13&" ,MarkerSource.Production),
                                new Marker("Доп поле №14","&поле14&" ,MarkerSource.Production),
                                new Marker("Доп поле №15","&поле15&" ,MarkerSource.Production),
                                new Marker("Вес нетто, кг, 3 знака", "&вес&" ,MarkerSource.Weigth),
                                new Marker("Вес нетто, кг, 2 знака", "&вес02&" ,MarkerSource.Weigth),
                                new Marker("Вес нетто, кг, 1 знака", "&вес01&" ,MarkerSource.Weigth),
                                new Marker("Вес брутто, кг", "&брутто&" ,MarkerSource.Weigth),
                                new Marker("Стоимость", "&стоим&" ,MarkerSource.Weigth),
                                new Marker("Дата в формате \"ДДММ\"", "&ддмм&", false, MarkerSource.Data),
                                new Marker("Дата в формате \"ММДД\"", "&ммдд&", false, MarkerSource.Data),
                                new Marker("Дата в формате \"ДДДГГ\"", "&дддгг&", false, MarkerSource.Data),
                                new Marker("Дата в формате \"ДДММГГ\"", "&ддммгг&", false, MarkerSource.Data),
                                new Marker("Дата в формате \"ГГММДД\"", "&ггммдд&", false, MarkerSource.Data),
                                new Marker("Срок годности" , "&годен&" ,MarkerSource.Production),
                                new Marker("Срок годности (в днях)", "&годен_дд&", false, MarkerSource.Data),
                                new Marker("Дата срока годности в формате \"ДДДГГ\"", "&годен_дддгг&", false, MarkerSource.Data),
                                new Marker("Дата срока годности в формате \"ДДММГГ\"", "&годен_ддммгг&", false, MarkerSource.Data),
                                new Marker("Дата срока годности в формате \"ГГММДД\"", "&годен_ггммдд&", false, MarkerSource.Data),
                                new Marker("Наименование задания", "&заказ&" ,false, MarkerApply.Text | MarkerApply.TextBar,MarkerSource.Order),
                                new Marker("Номер задания", "&номер&" ,MarkerSource.Order),
                                new Marker("Партия", "&партия&" ,MarkerSource.Order),
                                new Marker("Серия", "&серия&" ,MarkerSource.Order),
                                new Marker("Номер короба","&короб&" ,MarkerSource.Counts),
                                new Marker("Количество упаковок в коробе","&колво&" ,MarkerSource.Counts),
                                new Marker("Номер палеты","&паллет&" ,MarkerSource.Counts),
                                new Marker("Заказчик", "&заказчик&", false, MarkerApply.Text | MarkerApply.TextBar, MarkerSource.Order),
                                new Marker("Доп поле задания №1","&полезаказа1&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №2","&полезаказа2&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №3","&полезаказа3&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №4","&полезаказа4&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №5","&полезаказа5&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №6","&полезаказа6&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №7","&полезаказа7&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №8","&полезаказа8&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №9","&полезаказа9&" ,MarkerSource.Order),
                                new Marker("Доп поле задания №10","&полезаказа10&" ,MarkerSource.Order),
                                new Marker("Логин пользователя", "&логин&" ,MarkerSource.Staff),
                                new Marker("Индекс пользователя", "&логин_id&" ,MarkerSource.Staff),
                                new Marker("Доп поле пользователя","&полелогина1&" ,MarkerSource.Staff),
                                new Marker("Серийный номер \"ЧЗ\"","&серия_чз&" ,MarkerSource.QS),
                                new Marker("Код проверки \"ЧЗ\" 91","&код91&" ,MarkerSource.QS),
                                new Marker("Код проверки \"ЧЗ\" 92","&код92&" ,MarkerSource.QS),
                                new Marker("Код проверки \"ЧЗ\" 93","&код93&" ,MarkerSource.QS),
                                new Marker("Уникальный ID короба","&короб_id&" ,MarkerSource.Counts),
                                new Marker("Уникальный код вложения в задании","&uid&" ,MarkerSource.QS),
                                new Marker("GSP организации", "&gsp&", false, MarkerApply.Text|MarkerApply.TextBar , MarkerSource.Unknown),
                                new Marker("ID кода ЧЗ","&чз_id&" ,MarkerSource.QS),
                                new Marker("Тестовый 1","&измер1&" ,MarkerSource.Unknown),
                                new Marker("Тестовый 2","&измер2&" ,MarkerSource.Unknown)
            };
    }
}
