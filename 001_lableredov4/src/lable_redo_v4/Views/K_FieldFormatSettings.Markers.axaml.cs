using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace lable_redo_v4.Views
{
    public partial class K_FieldFormatSettings : Window
    {
        #region subarea classes

        private class WindowSize
        {
            public double X { get; set; }
            public double Y { get; set; }
        }

        /// <summary>
        /// Класс описывающий для ShildImgControl занят ли маркер. Маркер формы диаметра будет пустой стророкой.
        /// </summary>
        public class MarkerList
        {
            /// <summary>
            /// Constructors that take a used flag set index to -1, the diameter-form case. The
            /// others start at index 0 with isUsed false.
            /// </summary>
            public class Marker
            {
                /// <summary>
                /// Код маркера, слово заключенное в круглые скобки.
                /// </summary>
                public string Code { get; set; }

                /// <summary>
                /// Содержимое маркера, слово из БД. Для формы диаметра пустое.
                /// </summary>
                public string Content { get; set; }


                /// <summary>
                /// Не используется маркер формы для диаметра.
                /// </summary>
                public bool isUsed { get; set; }

                /// <summary>
                /// Положение маркера в редактируемой строке. Если -1. то метка - форма диаметра.
                /// </summary>
                public int index { get; set; }

                public Marker(string _code)
                {
                    Code = _code;
                    Content = "";
                    isUsed = false;
                    index = 0;
                }

                /// <summary>
                /// Code-only constructors leave Content empty, as the diameter-form marker expects.
                /// </summary>
                public Marker(string _code, bool _is_used)
                {
                    Code = _code;
                    Content = "";
                    isUsed = _is_used;
                    index = -1;
                }

                public Marker(string _code, string _content)
                {
                    Code = _code;
                    Content = _content;
                    isUsed = false;
                    index = 0;
                }

                public Marker(string _code, string _content, bool _is_used)
                {
                    Code = _code;
                    Content = _content;
                    isUsed = _is_used;
                    index = -1;
                }

            }
        }

       

        private class Markers_ListCopy
        {
            public string Name { get; set; }
            public int index { get; set; }

            /// <summary>
            /// Parses a marker that has a word outside and a word inside round brackets, such as
            /// "ab(cd)" or "(ab)cd". Returns null for anything else.
            /// </summary>
            public static Markers_ListCopy Load(string str)
            {
                char[] brackets = new char[] { '(', ')' };
                string[] marker = str.Trim().Split(brackets,System.StringSplitOptions.RemoveEmptyEntries);
                // Empty pieces are dropped, so a bare "(ab)" gives one piece and is rejected,
                // while "a(b)c" gives three.
                if (marker == null || marker.Length != 2 || marker[0] == "") return null;
                // Name keeps the whole trimmed text with the brackets, not the split pieces.
                return new Markers_ListCopy() { 
                    Name = str.Trim(),
                    index = 0,
                   };
            }
        }

        #endregion 
    }
}
