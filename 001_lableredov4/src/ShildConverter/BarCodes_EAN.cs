/*
 * Turns digit strings into SkiaSharp bitmaps of EAN-13, EAN-13 with a five-digit add-on, EAN-8 and
 * ITF-14 barcodes, and computes modulo-10 check digits, including an SSCC variant and a
 * length-free one. Each public Get* method calls a private renderer. The renderer validates the
 * digits and appends the check digit through a *_AddKC method, then expands the digits into a flat
 * list of modules through a *_GenerateTemplate method, where true is a dark module. It then draws
 * Multiplier one-pixel columns for each dark module, with optional printed digits. The static
 * pattern arrays are the only shared state and are only read by this code. A rejection at any
 * stage returns null, and each public wrapper turns that into false.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace ShildConverter
{
    /// <summary>
    /// Дополнительный класс для создания растровых изображений штрих-кодов EAN-13, 
    /// EAN-8 и ITF
    /// </summary>
    class BarCodes_EAN
    {
        /// <summary>
        /// Converts the five add-on characters into integers 0–9 without adding any check digit.
        /// Any length other than five, or any character outside '0'..'9', returns null. GetEAN13p5
        /// calls it on the last five characters of its 17-character input.
        /// </summary>
        private static int[] EAN_p5(string sdata)
        {
            if (sdata.Length != 5)
            {
                return null;
            }
            int[] data = new int[5];
            for (int i = 0; i < sdata.Length; i++)
            {
                // Subtracting 48, the code of '0', maps '0'..'9' onto 0..9. Any other character
                // lands outside that range and the next test rejects it; for example 'A' (65)
                // gives 17.
                data[i] = sdata[i];
                data[i] -= 48;
                if (data[i] < 0 || data[i] > 9)
                {
                    return null;
                }
            }
            return data;
        }

        /// <summary>
        /// Accepts exactly 17 digits and returns 18 integers, the last being the check digit, with
        /// the 18-character string in sResult. On any rejection sResult stays empty, so an empty
        /// sResult signals failure alongside the null return.
        /// </summary>
        public static int[] SSCC_AddKC(string sdata, out string sResult)
        {
            sResult = "";
            if (sdata.Length != 17)
            {
                return null;
            }
            int[] data = new int[18];
            int sum, d;
            for (int i = 0; i < sdata.Length; i++)
            {
                data[i] = sdata[i];
                data[i] -= 48;
                if (data[i] < 0 || data[i] > 9)
                {
                    return null;
                }
            }
            sum = 0;
            // j counts positions from the right starting at 1, so the rightmost digit (i=16, j=1)
            // weighs 3, the next weighs 1, and so on alternately. Example "00000000000000005":
            // only the last digit counts, 5*3=15, 15%10=5, check 10-5=5, and sResult is
            // "000000000000000055".
            for (int i = sdata.Length - 1; i >= 0; i--)
            {
                int j = sdata.Length - i;
                sum += data[i] * ((j % 2) == 1 ? 3 : 1);
            }
            d = sum % 10;
            // A remainder of 0 keeps the check digit at 0 instead of producing 10, so the result
            // is always a single digit. The same step appears in every check-digit method here.
            if (d != 0) { d = 10 - d; }
            sResult = sdata + d.ToString();
            data[17] = d;
            return data;
        }
        
        /// <summary>
        /// GS1 modulo-10 check digit of a digit string of any length, weighted as in SSCC_AddKC
        /// (the rightmost digit weighs 3). Returns false for an empty string or a non-digit.
        /// </summary>
        public static bool TryGetModulo10(string digits, out int check)
        {
            // check is zeroed first, so every false return leaves it at 0, including a return
            // part-way through summing. IsNullOrEmpty also makes a null argument return false.
            check = 0;
            if (string.IsNullOrEmpty(digits))
            {
                return false;
            }
            int sum = 0;
            // The weights run from the right, so the digit next to the future check digit always
            // weighs 3. For 12, 13, 7 and 17 digits this gives the same result as EAN13_AddKC,
            // ITF14_AddKC, EAN8_AddKC and SSCC_AddKC respectively. Example "123": 3*3 + 2*1 + 1*3
            // = 14, 14%10=4, check 10-4=6.
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                int d = digits[i] - 48;
                if (d < 0 || d > 9)
                {
                    return false;
                }
                sum += d * (((digits.Length - i) % 2) == 1 ? 3 : 1);
            }
            check = sum % 10;
            if (check != 0) { check = 10 - check; }
            return true;
        }
        
        /// <summary>
        /// Accepts exactly 12 digits and returns 13 integers ending in the check digit. sResult
        /// gets the 13-character string that the renderers later print digit by digit. A wrong
        /// length or a non-digit returns null and leaves sResult empty.
        /// </summary>
        private static int[] EAN13_AddKC(string sdata, out string sResult)
        {
            sResult = "";
            if (sdata.Length != 12)
            {
                return null;
            }
            int[] data = new int[13];
            int sum;
            for (int i = 0; i < sdata.Length; i++)
            {
                data[i] = sdata[i];
                data[i] -= 48;
                if (data[i] < 0 || data[i] > 9)
                {
                    return null;
                }
            }
            // Zero-based odd positions weigh 3 and even ones weigh 1. Example "123456789012":
            // (2+4+6+8+0+2)*3=66, plus 1+3+5+7+9+1=26, gives 92; 92%10=2, so the check is 8 and
            // sResult is "1234567890128".
            sum = (data[1] + data[3] + data[5] + data[7] + data[9] + data[11]) * 3;
            sum += data[0] + data[2] + data[4] + data[6] + data[8] + data[10];
            sum = sum % 10;
            if (sum != 0) {  sum = 10 - sum; }
            sResult = sdata +sum.ToString();
            data[12] = sum;
            return data;
        }

        /// <summary>
        /// Accepts exactly 13 digits and returns 14 integers ending in the check digit, with the
        /// 14-character string in sResult. It fails the same way as the EAN variants: null return
        /// and empty sResult.
        /// </summary>
        public static int[] ITF14_AddKC(string sdata, out string sResult)
        {
            sResult = "";
            if (sdata.Length != 13)
            {
                return null;
            }
            int[] data = new int[14];
            int sum;
            for (int i = 0; i < sdata.Length; i++)
            {
                data[i] = sdata[i];
                data[i] -= 48;
                if (data[i] < 0 || data[i] > 9)
                {
                    return null;
                }
            }
            // The weights are the reverse of EAN-13's: even positions weigh 3, because the input
            // is one digit longer and the rightmost data digit must still weigh 3. Example
            // "1234567890123": (1+3+5+7+9+1+3)*3=87, plus 2+4+6+8+0+2=22, gives 109; 109%10=9, so
            // the check is 1 and sResult is "12345678901231".
            sum = data[1] + data[3] + data[5] + data[7] + data[9] + data[11];
            sum += (data[0] + data[2] + data[4] + data[6] + data[8] + data[10] + data[12]) * 3;
            sum = sum % 10;
            if (sum != 0) { sum = 10 - sum; }
            sResult = sdata + sum.ToString();
            data[13] = sum;
            return data;
        }
        
        /// <summary>
        /// Accepts exactly 7 digits and returns 8 integers ending in the check digit, with the
        /// 8-character string in sResult. A wrong length or a non-digit returns null and leaves
        /// sResult empty.
        /// </summary>
        private static int[] EAN8_AddKC(string sdata, out string sResult)
        {
            sResult = "";
            if (sdata.Length != 7)
            {
                return null;
            }
            int[] data = new int[8];
            int sum;
            for (int i = 0; i < sdata.Length; i++)
            {
                data[i] = sdata[i];
                data[i] -= 48;
                if (data[i] < 0 || data[i] > 9)
                {
                    return null;
                }
            }
            // Even positions 0, 2, 4 and 6 weigh 3 and odd ones weigh 1. Example "1234567":
            // (1+3+5+7)*3=48, plus 2+4+6=12, gives 60; the remainder is 0, so the check stays 0
            // and sResult is "12345670".
            sum = (data[0] + data[2] + data[4] + data[6]) * 3;
            sum += (data[1] + data[3] + data[5]);
            sum = sum % 10;
            if (sum != 0) { sum = 10 - sum; }
            sResult = sdata + sum.ToString();
            data[7] = sum;
            return data;
        }

        /// <summary>
        /// Each digit pattern is seven modules, and true is a dark module. Every A pattern starts
        /// with a light module and ends with a dark one. A is used for all left-half digits of
        /// EAN-8, for some EAN-13 left digits depending on the first digit, and for some add-on
        /// digits.
        /// </summary>
        private static bool[] A_0 = new bool[] { false, false, false, true, true, false, true };
        private static bool[] A_1 = new bool[] { false, false, true, true, false, false, true };
        private static bool[] A_2 = new bool[] { false, false, true, false, false, true, true };
        private static bool[] A_3 = new bool[] { false, true, true, true, true, false, true };
        private static bool[] A_4 = new bool[] { false, true, false, false, false, true, true };
        private static bool[] A_5 = new bool[] { false, true, true, false, false, false, true };
        private static bool[] A_6 = new bool[] { false, true, false, true, true, true, true };
        private static bool[] A_7 = new bool[] { false, true, true, true, false, true, true };
        private static bool[] A_8 = new bool[] { false, true, true, false, true, true, true };
        private static bool[] A_9 = new bool[] { false, false, false, true, false, true, true };
        /// <summary>
        /// Indexed directly by digit value, so callers must pass 0..9; the *_AddKC and EAN_p5
        /// checks guarantee this.
        /// </summary>
        private static bool[][] A = new bool[][] { A_0, A_1, A_2, A_3, A_4, A_5, A_6, A_7, A_8, A_9 };

        /// <summary>
        /// Each B_d is C_d read backwards, so it also starts light and ends dark. B is chosen in
        /// place of A where the EAN-13 first digit or the add-on parity sum calls for it.
        /// </summary>
        private static bool[] B_0 = new bool[] { false, true, false, false, true, true, true };
        private static bool[] B_1 = new bool[] { false, true, true, false, false, true, true };
        private static bool[] B_2 = new bool[] { false, false, true, true, false, true, true };
        private static bool[] B_3 = new bool[] { false, true, false, false, false, false, true };
        private static bool[] B_4 = new bool[] { false, false, true, true, true, false, true };
        private static bool[] B_5 = new bool[] { false, true, true, true, false, false, true };
        private static bool[] B_6 = new bool[] { false, false, false, false, true, false, true };
        private static bool[] B_7 = new bool[] { false, false, true, false, false, false, true };
        private static bool[] B_8 = new bool[] { false, false, false, true, false, false, true };
        private static bool[] B_9 = new bool[] { false, false, true, false, true, true, true };
        private static bool[][] B = new bool[][] { B_0, B_1, B_2, B_3, B_4, B_5, B_6, B_7, B_8, B_9 };
        /// <summary>
        /// Each C_d is the element-wise inverse of A_d, so it starts dark and ends light. C encodes
        /// every right-half digit of both EAN-13 and EAN-8.
        /// </summary>
        private static bool[] C_0 = new bool[] { true, true, true, false, false, true, false };
        private static bool[] C_1 = new bool[] { true, true, false, false, true, true, false };
        private static bool[] C_2 = new bool[] { true, true, false, true, true, false, false };
        private static bool[] C_3 = new bool[] { true, false, false, false, false, true, false };
        private static bool[] C_4 = new bool[] { true, false, true, true, true, false, false };
        private static bool[] C_5 = new bool[] { true, false, false, true, true, true, false };
        private static bool[] C_6 = new bool[] { true, false, true, false, false, false, false };
        private static bool[] C_7 = new bool[] { true, false, false, false, true, false, false };
        private static bool[] C_8 = new bool[] { true, false, false, true, false, false, false };
        private static bool[] C_9 = new bool[] { true, true, true, false, true, false, false };

        private static bool[][] C = new bool[][] { C_0, C_1, C_2, C_3, C_4, C_5, C_6, C_7, C_8, C_9 };


        /// <summary>
        /// Three-module dark-light-dark guard, placed just inside each quiet zone of the EAN
        /// symbols.
        /// </summary>
        private static bool[] TTO = new bool[] { true, false, true };
        /// <summary>
        /// Five-module centre guard between the left and right halves.
        /// </summary>
        private static bool[] TTC = new bool[] { false, true, false, true, false };
        /// <summary>
        /// Two-module separator placed between consecutive add-on digits, so each add-on digit
        /// after the first starts nine modules after the previous one.
        /// </summary>
        private static bool[] TSAS = new bool[] { false, true };
        /// <summary>
        /// Four-module pattern that opens the five-digit add-on.
        /// </summary>
        private static bool[] TOAS = new bool[] { true, false, true, true };
        /// <summary>
        /// The FREE_* arrays are all-light quiet zones of 5, 7, 9, 11 and 17 modules. Their lengths
        /// feed directly into the template sizes and therefore into the hard-coded module indices
        /// in the renderers.
        /// </summary>
        private static bool[] FREE_5 = new bool[] { false, false, false, false, false };
        private static bool[] FREE_7 = new bool[] { false, false, false, false, false, false, false };
        private static bool[] FREE_9 = new bool[] { false, false, false, false, false, false, false, false, false };
        private static bool[] FREE_11 = new bool[] { false, false, false, false, false, false, false, false, false, false, false };
        /// <summary>
        /// Quiet zone on both sides of the ITF-14 template. GetITF14 also reads its length to start
        /// the printed digits exactly where the start pattern begins.
        /// </summary>
        public static bool[] FREE_17 = new bool[]
            { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false };
        /// <summary>
        /// Five flags per digit, where true marks a wide element. Every digit has exactly two wide
        /// and three narrow elements. ITF14_GenerateTemplate turns the flags into bar widths or
        /// space widths depending on the digit's place in its pair.
        /// </summary>
        private static bool[] ITF_0 = new bool[] { false, false, true, true, false };
        private static bool[] ITF_1 = new bool[] { true, false, false, false, true };
        private static bool[] ITF_2 = new bool[] { false, true, false, false, true };
        private static bool[] ITF_3 = new bool[] { true, true, false, false, false };
        private static bool[] ITF_4 = new bool[] { false, false, true, false, true };
        private static bool[] ITF_5 = new bool[] { true, false, true, false, false };
        private static bool[] ITF_6 = new bool[] { false, true, true, false, false };
        private static bool[] ITF_7 = new bool[] { false, false, false, true, true };
        private static bool[] ITF_8 = new bool[] { true, false, false, true, false };
        private static bool[] ITF_9 = new bool[] { false, true, false, true, false };
        /// <summary>
        /// Written directly as modules rather than as wide/narrow flags: narrow bar, narrow space,
        /// narrow bar, narrow space.
        /// </summary>
        private static bool[] ITF_ST = new bool[] { true, false, true, false };
        /// <summary>
        /// Also in modules: three dark modules (a wide bar at the 3:1 width used below), one light,
        /// one dark.
        /// </summary>
        private static bool[] ITF_SP = new bool[] { true, true, true, false, true };

        /// <summary>
        /// Lookup by digit value, like A, B and C.
        /// </summary>
        private static bool[][] ITF = new bool[][] { ITF_0, ITF_1, ITF_2, ITF_3, ITF_4, ITF_5, ITF_6, ITF_7, ITF_8, ITF_9 };

        /// <summary>
        /// Построение штрихкода ITF
        /// </summary>
        private static List<bool> ITF14_GenerateTemplate(int[] dataITF14)
        {
            // Wide elements are three modules and narrow ones are one, a 3:1 width ratio. Each
            // digit therefore spans 2*3 + 3*1 = 9 modules.
            bool[] narrowBar = new bool[] { true };
            bool[] narrowSpace = new bool[] { false };
            bool[] wideBar = new bool[] { true, true, true };
            bool[] wideSpace = new bool[] { false, false, false };
            // Only the length is checked. The values index ITF directly, so they must already be
            // 0..9, as ITF14_AddKC ensures.
            if (dataITF14.Length != 14)
            {
                return null;
            }
            // Layout: 17 quiet + 4 start + 7 pairs of 18 modules + 5 stop + 17 quiet = 169
            // modules. GetITF14's bitmap width and frame edge follow from this count.
            List<bool> blackBarsMap = new List<bool>();
            blackBarsMap.AddRange(FREE_17);
            blackBarsMap.AddRange(ITF_ST);
            // Digits are interleaved in pairs. The first digit of each pair sets the widths of
            // five bars, the second sets the widths of the five spaces, and they alternate bar
            // then space. Example pair 1,2: bars wide, narrow, narrow, narrow, wide and spaces
            // narrow, wide, narrow, narrow, wide, 18 modules in all.
            for (int i = 0; i < 7; i++)
            {
                bool[] template_0 = ITF[dataITF14[i * 2]];
                bool[] template_1 = ITF[dataITF14[i * 2 + 1]];

                for (int j = 0; j < 5; j++)
                {
                    if (template_0[j])
                    {
                        blackBarsMap.AddRange(wideBar);
                    }
                    else
                    {
                        blackBarsMap.AddRange(narrowBar);
                    }
                    if (template_1[j])
                    {
                        blackBarsMap.AddRange(wideSpace);
                    }
                    else
                    {
                        blackBarsMap.AddRange(narrowSpace);
                    }
                }
            }
            blackBarsMap.AddRange(ITF_SP);
            blackBarsMap.AddRange(FREE_17);
            return blackBarsMap;
        }

        /// <summary>
        /// Построение штрихкода EAN-13
        /// </summary>
        private static List<bool> EAN13_GenerateTemplate(int[] dataEAN13)
        {
            // Only the length is checked. Every value indexes a pattern table directly, so all 13
            // must be 0..9, as EAN13_AddKC guarantees.
            if (dataEAN13.Length != 13)
            {
                return null;
            }
            // Layout: quiet 0–6, guard 7–9, six left digits 10–51, centre 52–56, six right digits
            // 57–98, guard 99–101, quiet 102–108, 109 modules in all. GetEAN13 and GetEAN13p5
            // hard-code these index ranges for bar heights and text positions, so any change here
            // shifts them.
            List<bool> blackBarsMap = new List<bool>();
            blackBarsMap.AddRange(FREE_7);
            blackBarsMap.AddRange(TTO);

            // The first digit gets no bars of its own. It selects which of the six left digits use
            // A and which use B, and the second digit always uses A. Example: first digit 1 gives
            // A A B A B B.
            switch (dataEAN13[0])
            {
                case 0:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(A[dataEAN13[2]]);
                    blackBarsMap.AddRange(A[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
                case 1:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(A[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 2:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(A[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 3:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(A[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
                case 4:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(A[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 5:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 6:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
                case 7:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(A[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 8:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(A[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
                case 9:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
            }
            // All six right-hand digits use C regardless of the first digit.
            blackBarsMap.AddRange(TTC);
            blackBarsMap.AddRange(C[dataEAN13[7]]);
            blackBarsMap.AddRange(C[dataEAN13[8]]);
            blackBarsMap.AddRange(C[dataEAN13[9]]);
            blackBarsMap.AddRange(C[dataEAN13[10]]);
            blackBarsMap.AddRange(C[dataEAN13[11]]);
            blackBarsMap.AddRange(C[dataEAN13[12]]);
            blackBarsMap.AddRange(TTO);
            blackBarsMap.AddRange(FREE_7);

            return blackBarsMap;
        }

        /// <summary>
        /// Builds the EAN-13 template as above, but replaces the right quiet zone with a
        /// nine-module gap followed by the five-digit add-on. Either array having the wrong length
        /// returns null.
        /// </summary>
        private static List<bool> EAN13p5_GenerateTemplate(int[] dataEAN13, int[] dataP5)
        {
            if (dataEAN13.Length != 13)
            {
                return null;
            }
            if (dataP5.Length != 5)
            {
                return null;
            }
            // The add-on has no printed check digit; this sum selects the A/B parity of its five
            // digits instead. Example "12345": (1+3+5)*3=27, (2+4)*9=54, 81%10=1, which selects
            // case 1: B A B A A.
            int sum1 = dataP5[0] + dataP5[2] + dataP5[4];
            int sum2 = (dataP5[1] + dataP5[3]);
            sum1 = sum1 * 3;
            sum2 = sum2 * 9;
            int sum = (sum1 + sum2) % 10;
            // Layout: the EAN part occupies 0–101, the gap 102–110, the add-on start 111–114, and
            // the digits begin at 115, 124, 133, 142 and 151, each seven modules wide with
            // two-module separators. The trailing quiet zone is 158–162, 163 modules in all.
            List<bool> blackBarsMap = new List<bool>();
            blackBarsMap.AddRange(FREE_7);
            blackBarsMap.AddRange(TTO);

            switch (dataEAN13[0])
            {
                case 0:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(A[dataEAN13[2]]);
                    blackBarsMap.AddRange(A[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
                case 1:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(A[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 2:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(A[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 3:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(A[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
                case 4:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(A[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 5:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 6:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
                case 7:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(A[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(A[dataEAN13[5]]);
                    blackBarsMap.AddRange(B[dataEAN13[6]]);
                    break;
                case 8:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(A[dataEAN13[3]]);
                    blackBarsMap.AddRange(B[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
                case 9:
                    blackBarsMap.AddRange(A[dataEAN13[1]]);
                    blackBarsMap.AddRange(B[dataEAN13[2]]);
                    blackBarsMap.AddRange(B[dataEAN13[3]]);
                    blackBarsMap.AddRange(A[dataEAN13[4]]);
                    blackBarsMap.AddRange(B[dataEAN13[5]]);
                    blackBarsMap.AddRange(A[dataEAN13[6]]);
                    break;
            }
            blackBarsMap.AddRange(TTC);
            blackBarsMap.AddRange(C[dataEAN13[7]]);
            blackBarsMap.AddRange(C[dataEAN13[8]]);
            blackBarsMap.AddRange(C[dataEAN13[9]]);
            blackBarsMap.AddRange(C[dataEAN13[10]]);
            blackBarsMap.AddRange(C[dataEAN13[11]]);
            blackBarsMap.AddRange(C[dataEAN13[12]]);
            blackBarsMap.AddRange(TTO);
            blackBarsMap.AddRange(FREE_9);
            blackBarsMap.AddRange(TOAS);
            // Each of the ten parity cases uses B for exactly two of the five digits. Only the
            // five add-on digits and the sum are read, never the EAN part.
            switch (sum)
            {
                case 0:
                    blackBarsMap.AddRange(B[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[4]]);
                    break;
                case 1:
                    blackBarsMap.AddRange(B[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[4]]);
                    break;
                case 2:
                    blackBarsMap.AddRange(B[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[4]]);
                    break;
                case 3:
                    blackBarsMap.AddRange(B[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[4]]);
                    break;
                case 4:
                    blackBarsMap.AddRange(A[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[4]]);
                    break;
                case 5:
                    blackBarsMap.AddRange(A[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[4]]);
                    break;
                case 6:
                    blackBarsMap.AddRange(A[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[4]]);
                    break;
                case 7:
                    blackBarsMap.AddRange(A[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[4]]);
                    break;
                case 8:
                    blackBarsMap.AddRange(A[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[4]]);
                    break;
                case 9:
                    blackBarsMap.AddRange(A[dataP5[0]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[1]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[2]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(A[dataP5[3]]); blackBarsMap.AddRange(TSAS);
                    blackBarsMap.AddRange(B[dataP5[4]]);
                    break;
            }
            // Closing quiet zone after the last add-on digit, which ends with a dark module.
            blackBarsMap.AddRange(FREE_5);
            return blackBarsMap;
        }

        /// <summary>
        /// Построение штрихкода EAN-8
        /// </summary>
        private static List<bool> EAN8_GenerateTemplate(int[] data)
        {
            // Layout: quiet 0–6, guard 7–9, four left digits 10–37 all in A, centre 38–42, four
            // right digits 43–70 all in C, guard 71–73, quiet 74–80, 81 modules in all. GetEAN8's
            // index ranges depend on these positions.
            if (data.Length != 8)
            {
                return null;
            }
            List<bool> blackBarsMap = new List<bool>();
            blackBarsMap.AddRange(FREE_7);
            blackBarsMap.AddRange(TTO);

            blackBarsMap.AddRange(A[data[0]]);
            blackBarsMap.AddRange(A[data[1]]);
            blackBarsMap.AddRange(A[data[2]]);
            blackBarsMap.AddRange(A[data[3]]);

            blackBarsMap.AddRange(TTC);
            blackBarsMap.AddRange(C[data[4]]);
            blackBarsMap.AddRange(C[data[5]]);
            blackBarsMap.AddRange(C[data[6]]);
            blackBarsMap.AddRange(C[data[7]]);

            blackBarsMap.AddRange(TTO);
            blackBarsMap.AddRange(FREE_7);
            return blackBarsMap;
        }

        /// <summary>
        /// Построение штрихкода EAN-13
        /// </summary>
        private static SKBitmap GetEAN13(string sData, int Multiplier, int Height, bool isText,SKTypeface tfont,bool isSelected,out string sLog)
        {
            sLog = "";
            // Multiplier is the pixel width of one module, and a non-positive value is treated as
            // 1. The text size is 8 pixels per module, so Multiplier 2 gives 16.
            if (Multiplier <= 0) { Multiplier = 1; }
            int fs = Multiplier * 8;
            string s;

            // s receives the 13-digit string, including the check digit, that the text loop
            // prints. sLog becomes "Error" when the input is rejected.
            int[] data = EAN13_AddKC(sData, out s);
            sLog = (s == "" ? "Error" : s);
            if (data == null) { return null; }

            List<bool> blackBarsMap = EAN13_GenerateTemplate(data);
            if (blackBarsMap == null || blackBarsMap.Count == 0) { return null; }

            SKBitmap bitmap = new SKBitmap(blackBarsMap.Count * Multiplier, Height);
            SKCanvas canvas = new SKCanvas(bitmap);

            // A one-pixel stroke draws one pixel column per line. The colour depends only on
            // isSelected.
            SKPaint blackPaint = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1
            };

            SKPaint textPaint = new SKPaint
            {
                TextSize = fs,
                IsAntialias = true,
                Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                Typeface = tfont
            };
            // rHeight is the distance from the baseline up to the font's top, taken from its
            // metrics. Height grows by that amount to make room for the digits under the bars; for
            // example, Height 50 with rHeight 14 gives a bitmap 64 pixels tall.
            int rHeight = 0;
            textPaint.MeasureText("0");
            rHeight = (int)(-textPaint.FontMetrics.Top);
            Height += rHeight;

            // The bitmap is 109*Multiplier pixels wide. Clearing it to transparent leaves only the
            // bars and digits coloured.
            bitmap = new SKBitmap(blackBarsMap.Count * Multiplier, Height);
            canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);

            int ii = 0;
            for (int i = 0; i < blackBarsMap.Count; i++)
            {
                bool isBlack = blackBarsMap[i];
                int h;
                if (isText)
                {
                    // Modules below 11, from 52 to 56 and above 98 are the guard areas and get
                    // long bars. With text, normal bars end at the original Height and long ones
                    // extend rHeight/2 further, above the baseline at the bottom. Without text,
                    // long bars reach the bottom and normal ones stop rHeight/2 short. In the
                    // example above: 50 and 57 with text, 57 and 64 without. Index 10 is always
                    // light because A and B patterns start light.
                    h = ((i < 11 || (i > 51 && i < 57) || i > 98) ? (Height - rHeight / 2) : (Height - rHeight));
                }
                else
                {
                    h = ((i < 11 || (i > 51 && i < 57) || i > 98) ? (Height) : (Height - rHeight / 2));
                }

                if (isBlack)
                {
                    for (int j = 0; j < Multiplier; j++)
                    {
                        ii = (i * Multiplier) + j;
                        // Offsetting x by 0.5 centres the one-pixel stroke on the pixel column, so
                        // each dark module fills exactly Multiplier columns.
                        canvas.DrawLine(new SKPoint(ii + 0.5f, 0), new SKPoint(ii + 0.5f, h), blackPaint); //столбики
                    }
                }
                if (isText)
                {
                    // As i walks the modules, each listed index prints one character with its
                    // baseline at the bottom edge, whether that module is dark or light. The first
                    // digit goes at x=0 in the left quiet zone. Left digits go at 11, 18 … 46, one
                    // module into each seven-module digit. Right digits go at 57 … 92, the first
                    // module of each. '>' goes at 103 in the right quiet zone.
                    switch (i)
                    {
                        case 0:
                            canvas.DrawText(s.Substring(0, 1), new SKPoint(0, Height), textPaint);
                            break;
                        case 11:
                            canvas.DrawText(s.Substring(1, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 18:
                            canvas.DrawText(s.Substring(2, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 25:
                            canvas.DrawText(s.Substring(3, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 32:
                            canvas.DrawText(s.Substring(4, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 39:
                            canvas.DrawText(s.Substring(5, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 46:
                            canvas.DrawText(s.Substring(6, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 57:
                            canvas.DrawText(s.Substring(7, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 64:
                            canvas.DrawText(s.Substring(8, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 71:
                            canvas.DrawText(s.Substring(9, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 78:
                            canvas.DrawText(s.Substring(10, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 85:
                            canvas.DrawText(s.Substring(11, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 92:
                            canvas.DrawText(s.Substring(12, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 103:
                            canvas.DrawText(">", new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Always requests the printed digits (isReaded true) and discards the log. It returns
        /// false when the digits are rejected.
        /// </summary>
        public static bool GetITF14(string sData, int Multiplier, int Height, bool isText, SKPaint textPaint, out SKBitmap bmp, bool isSelected, bool isFrame)
        {
            string result;
            bmp = GetITF14(sData, Multiplier, Height, isText, textPaint, isSelected, true, isFrame, out result);
            return bmp != null;
        }

        private static SKBitmap GetITF14(string sData, int Multiplier, int Height, bool isText,
            SKPaint textPaint, bool isSelected, bool isReaded, bool isFrame, out string sLog)
        {
            // textPaint comes from the caller and may be null. It alone decides whether digits are
            // printed and how much room they get.
            sLog = "";
            if (Multiplier <= 0) { Multiplier = 1; }
            string s;

            int[] data = ITF14_AddKC(sData, out s);
            sLog = (s == "" ? "Error" : s);
            if (data == null) { return null; }

            List<bool> blackBarsMap = ITF14_GenerateTemplate(data);
            if (blackBarsMap == null || blackBarsMap.Count == 0) { return null; }

            SKPaint blackPaint = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1
            };
            SKPaint framePaint = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 5 * Multiplier
            };
            int rHeight = 0;
            // With a null textPaint, the metrics fall back to a zeroed struct. rHeight and fontH
            // are then 0, the bitmap is exactly Height tall and no digits are drawn.
            textPaint?.MeasureText(s);
            var faket = textPaint?.FontMetrics;
            SKFontMetrics m = faket ?? default(SKFontMetrics);
            rHeight = (int)(-m.Top);
            // fontH is the full line height, Bottom minus Top. It is added below the bars so the
            // printed line fits inside the bitmap.
            var fontH = m.Bottom - m.Top;

            var HB = Height;

            // The width is 169 modules, so Multiplier 2 gives 338 pixels.
            var bitmap = new SKBitmap(blackBarsMap.Count * Multiplier, Height + (int)fontH);
            var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);

            int ii = 0;
            // Unlike the EAN renderers, every dark module runs the full HB height from the top,
            // with no guard extension.
            for (int i = 0; i < blackBarsMap.Count; i++)
            {
                bool isBlack = blackBarsMap[i];
                int h;
                h = HB;

                if (isBlack)
                {
                    for (int j = 0; j < Multiplier; j++)
                    {
                        ii = (i * Multiplier) + j;
                        canvas.DrawLine(new SKPoint(ii + 0.5f, 0), new SKPoint(ii + 0.5f, h), blackPaint); //столбики
                    }
                }
                else
                {
                    // ii tracks the current column on light modules too. Because the last module
                    // is light, ii ends at 168*Multiplier, which the frame uses as its outer right
                    // edge.
                    ii = (i * Multiplier);
                }
            }
            if (isFrame)
            {
                // The stroke is 5*Multiplier wide and centred on the rectangle's edge. Insetting
                // by half of it puts the frame's outer edge at 0 on the left and top, ii on the
                // right and HB at the bottom. Example Multiplier 2: stroke 10, inset 5, x from 5
                // to 331, outer right edge 336. Five modules of frame fit inside the 17-module
                // quiet zones.
                var h = 2.5f * Multiplier;
                canvas.DrawRect(new SKRect(h, h, ii - h, HB - h), framePaint);
            }
            if (isReaded && textPaint != null)
            {
                // The digits start at 17*Multiplier, where the start pattern begins. The baseline
                // at HB + rHeight puts the top of the text line just under the bars.
                var w = FREE_17.Length * Multiplier;
                canvas.DrawText(s, new SKPoint(w, HB + rHeight), textPaint);
            }
            return bitmap;
        }

        /// <summary>
        /// Returns true only when a bitmap was produced. The check-digit string from sLog is
        /// discarded.
        /// </summary>
        public static bool GetEAN13(string sData, int Multiplier, int Height, bool isText, SKTypeface tfont, out SKBitmap bmp,bool isSelected)
        {
            string result;
            bmp = GetEAN13(sData, Multiplier, Height, isText,tfont,isSelected, out result);
            return bmp != null;
        }

        /// <summary>
        /// Expects 17 characters: 12 EAN-13 data digits, whose check digit is computed here rather
        /// than read, followed by 5 add-on digits. A wrong length returns null with sLog left
        /// empty, not "Error".
        /// </summary>
        private static SKBitmap GetEAN13p5(string sData13p5, int Multiplier, int Height, bool isText, SKTypeface tfont,bool isSelected, out string sLog)
        {
            sLog = "";
            if (Multiplier <= 0) { Multiplier = 1; }
            if (sData13p5.Length != 17)
            {
                sLog = "";
                return null;
            }
            string sdata = sData13p5.Substring(0, 12);
            string s;
            int fs = Multiplier * 8;

            int[] data = EAN13_AddKC(sdata, out s);
            // sLog keeps the 13-digit string even if the add-on is rejected just below.
            sLog = (s == "" ? "Error" : s);
            if (data == null) { return null; }

            int[] data_p5 = EAN_p5(sData13p5.Substring(12));
            if(data_p5 == null) { return null; }

            List<bool> blackBarsMap = EAN13p5_GenerateTemplate(data, data_p5);
            if (blackBarsMap == null || blackBarsMap.Count == 0) { return null; }

            SKBitmap bitmap = new SKBitmap(blackBarsMap.Count * Multiplier, Height);
            SKCanvas canvas = new SKCanvas(bitmap);

            SKPaint blackPaint = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1
            };

            SKPaint textPaint = new SKPaint
            {
                TextSize = fs,
                IsAntialias = true,
                Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                Typeface = tfont
            };
            int rHeight = 0;
            textPaint.MeasureText("0");
            rHeight = (int)(-textPaint.FontMetrics.Top);
            // The text size and rHeight work as in GetEAN13. Here rHeight also sets the strip
            // above the add-on that holds its digits.
            Height += rHeight;

            // The bitmap is 163*Multiplier pixels wide, matching EAN13p5_GenerateTemplate.
            bitmap = new SKBitmap(blackBarsMap.Count * Multiplier, Height);
            canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);

            int ii = 0;
            int hh = 0;
            for (int i = 0; i < blackBarsMap.Count; i++)
            {
                bool isBlack = blackBarsMap[i];
                int h;
                if (isText)
                {
                    // Same height rule as GetEAN13. Every index above 98, including the whole
                    // add-on, gets the long bar height.
                    h = ((i < 11 || (i > 51 && i < 57) || i > 98) ? (Height - rHeight / 2) : (Height - rHeight));
                }
                else
                {
                    h = ((i < 11 || (i > 51 && i < 57) || i > 98) ? (Height) : (Height - rHeight / 2));
                }
                // From module 107 onward, which covers the later part of the gap and the entire
                // add-on, bars start rHeight below the top. This leaves a strip where the add-on
                // digits are printed with their baseline at rHeight.
                if (i >= 107)
                {
                    hh = rHeight;
                }
                else
                {
                    hh = 0;
                }
                if (isBlack)
                {
                    for (int j = 0; j < Multiplier; j++)
                    {
                        ii = (i * Multiplier) + j;
                        canvas.DrawLine(new SKPoint(ii + 0.5f, hh), new SKPoint(ii + 0.5f, h), blackPaint); //столбики
                    }
                }
                if (isText)
                {
                    // The EAN digits print at the same indices as in GetEAN13, but no '>' is
                    // drawn.
                    switch (i)
                    {
                        case 0:
                            canvas.DrawText(s.Substring(0, 1), new SKPoint(0, Height), textPaint);
                            break;
                        case 11:
                            canvas.DrawText(s.Substring(1, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 18:
                            canvas.DrawText(s.Substring(2, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 25:
                            canvas.DrawText(s.Substring(3, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 32:
                            canvas.DrawText(s.Substring(4, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 39:
                            canvas.DrawText(s.Substring(5, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 46:
                            canvas.DrawText(s.Substring(6, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 57:
                            canvas.DrawText(s.Substring(7, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 64:
                            canvas.DrawText(s.Substring(8, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 71:
                            canvas.DrawText(s.Substring(9, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 78:
                            canvas.DrawText(s.Substring(10, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 85:
                            canvas.DrawText(s.Substring(11, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 92:
                            canvas.DrawText(s.Substring(12, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;

                        // Add-on digits are printed from data_p5 at 112 + 9k, nine modules apart
                        // like the digits themselves. Each sits three modules before its digit's
                        // first module, at the top of the bitmap.
                        case 112:
                            canvas.DrawText(data_p5[0].ToString(), new SKPoint((i * Multiplier), rHeight), textPaint);
                            break;
                        case 121:
                            canvas.DrawText(data_p5[1].ToString(), new SKPoint((i * Multiplier), rHeight), textPaint);
                            break;
                        case 130:
                            canvas.DrawText(data_p5[2].ToString(), new SKPoint((i * Multiplier), rHeight), textPaint);
                            break;
                        case 139:
                            canvas.DrawText(data_p5[3].ToString(), new SKPoint((i * Multiplier), rHeight), textPaint);
                            break;
                        case 148:
                            canvas.DrawText(data_p5[4].ToString(), new SKPoint((i * Multiplier), rHeight), textPaint);
                            break;


                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Returns true only when both parts were accepted and a bitmap was produced; the log is
        /// discarded.
        /// </summary>
        public static bool GetEAN13p5(string sData, int Multiplier, int Height, bool isText, SKTypeface tfont, out SKBitmap bmp,bool isSelected)
        {
            string result;
            bmp = GetEAN13p5(sData, Multiplier, Height, isText, tfont,isSelected, out result);
            return bmp != null;
        }

        /// <summary>
        /// Follows the same steps as GetEAN13 with the 81-module EAN-8 template, so the bitmap is
        /// 81*Multiplier pixels wide.
        /// </summary>
        private static SKBitmap GetEAN8(string sData, int Multiplier, int Height, bool isText, SKTypeface tfont, bool isSelected, out string sLog)
        {
            sLog = "";
            if (Multiplier <= 0) { Multiplier = 1; }

            int fs = Multiplier * 8;
            string s;

            int[] data = EAN8_AddKC(sData,out s);
            sLog = (s == "" ? "Error" : s);
            if (data == null) { return null; }

            List<bool> blackBarsMap = EAN8_GenerateTemplate(data);
            if (blackBarsMap == null || blackBarsMap.Count == 0) { return null; }

            SKBitmap bitmap = new SKBitmap(blackBarsMap.Count * Multiplier, Height);
            SKCanvas canvas = new SKCanvas(bitmap);

            SKPaint blackPaint = new SKPaint
            {
                TextSize = 64.0f,
                IsAntialias = true,
                Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1
            };

            SKPaint textPaint = new SKPaint
            {
                TextSize = fs,
                IsAntialias = true,
                Color = isSelected ? Common.GConst.SelectedColor : SKColors.Navy,
                Typeface = tfont
            };
            int rHeight = 0;
            textPaint.MeasureText("0");
            rHeight = (int)(-textPaint.FontMetrics.Top);
            Height += rHeight;

            bitmap = new SKBitmap(blackBarsMap.Count * Multiplier, Height);
            canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);

            int ii = 0;
            for (int i = 0; i < blackBarsMap.Count; i++)
            {
                bool isBlack = blackBarsMap[i];
                int h;
                if (isText)
                {
                    // Long bars cover modules below 11, from 38 to 42 (the centre guard) and above
                    // 70. The heights follow the same with-text and without-text rule as in
                    // GetEAN13.
                    h = ((i < 11 || (i > 37 && i < 43) || i > 70) ? (Height - rHeight / 2) : (Height - rHeight));
                }
                else
                {
                    h = ((i < 11 || (i > 37 && i < 43) || i > 70) ? (Height) : (Height - rHeight / 2));
                }

                if (isBlack)
                {
                    for (int j = 0; j < Multiplier; j++)
                    {
                        ii = (i * Multiplier) + j;
                        canvas.DrawLine(new SKPoint(ii + 0.5f, 0), new SKPoint(ii + 0.5f, h), blackPaint); //столбики
                    }
                }
                if (isText)
                {
                    // '<' goes at 0 in the left quiet zone. Left digits go at 11, 18, 25 and 32,
                    // one module into each digit. Right digits go at 43, 50, 57 and 64, each
                    // digit's first module. '>' goes at 75 in the right quiet zone.
                    switch (i)
                    {
                        case 0:
                            canvas.DrawText("<", new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 11:
                            canvas.DrawText(s.Substring(0, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 18:
                            canvas.DrawText(s.Substring(1, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 25:
                            canvas.DrawText(s.Substring(2, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 32:
                            canvas.DrawText(s.Substring(3, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 43:
                            canvas.DrawText(s.Substring(4, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 50:
                            canvas.DrawText(s.Substring(5, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 57:
                            canvas.DrawText(s.Substring(6, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 64:
                            canvas.DrawText(s.Substring(7, 1), new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                        case 75:
                            canvas.DrawText(">", new SKPoint((i * Multiplier), Height), textPaint);
                            break;
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Returns true only when a bitmap was produced; the eight-digit string from sLog is
        /// discarded.
        /// </summary>
        public static bool GetEAN8(string sData, int Multiplier, int Height, bool isText, SKTypeface tfont, out SKBitmap bmp,bool isSelected)
        {
            string result;
            bmp = GetEAN8(sData, Multiplier, Height, isText, tfont,isSelected, out result);
            return bmp != null;
        }
    }
}
