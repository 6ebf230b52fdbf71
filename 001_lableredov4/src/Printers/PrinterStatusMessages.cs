/*
 * Turns a four-byte printer status reply into readable Russian text. Byte 0 is an info code, byte
 * 1 a warning code, and bytes 2 and 3 are two error bit sets. Each public getter picks its byte
 * and passes it to a private translator. Info and warning codes are matched by exact value, while
 * the error bytes are scanned bit by bit.
 */
namespace Printers
{
    public class PrinterStatusMessages{
        /// <summary>
        /// Code 0x40 means there is nothing to report and gives an empty string. Any code not
        /// listed gives the unknown-message text.
        /// </summary>
        private static string GetInfoMessage(byte code)
    {
        switch (code)
        {
            case 0x40: // '@'
                return "";

            case 0x60: // '`'
                return "Пауза";

            case 0x42: // 'B'
                return "Подложка этикетки";

            case 0x43: // 'C'
                return "Обрезка";

            case 0x45: // 'E'
                return "Ошибка принтера";

            case 0x46: // 'F'
                return "Промотка";

            case 0x4B: // 'K'
                return "Ожидание нажатия кнопки печати";

            case 0x4C: // 'L'
                return "Ожидание конца этикетки";

            case 0x50: // 'P'
                return "Печать партии";

            case 0x57: // 'W'
                return "Прорисовка";
        }
        return "Неизвестное сообщение";
    }

    private static string GetWarningMessage(byte code)
    {
        switch (code)
        {
            case 0x40: // '@'
                return "";


            case 0x41: // 'A'
                return "Заканчиваются этикетки";

            case 0x42: // 'B'
                return "Заканчивается риббон";

            case 0x44: // 'D'
            case 0x60: // '`'
                return "Reversed";

            case 0x48: // 'H'
                return "Ошибка буфера памяти принтера";
        }
        return "Неизвестное предупреждение";
    }

    private static string GetError1Message(byte code)
    {
        // The prefix keeps the raw byte in hex, so code 0x41 gives "1-0x41, ".
        string text = $"1-0x{code:X2}, ";

        // Bits are tested from the lowest up, and only the first set bit is reported, so 0x41
        // yields only the text for bit 0x01.
        if ((code & 0x01) != 0)
        {
            return text + "Перегрев печатающей головки";
        }

        if ((code & 0x02) != 0)
        {
            return text + "Перегрев двигателя подмотки";
        }

        if ((code & 0x04) != 0)
        {
            return text + "Ошибка печатающей головки";
        }

        if ((code & 0x08) != 0)
        {
            return text + "Залипание ножа";
        }

        if ((code & 0x10) != 0)
        {
            return text + "Недостаточно памяти принтера";
        }

        // Mask 0xBF skips bit 0x40, so 0x40 alone returns empty text. Any other set bit still
        // left, such as 0x80, gets the unknown-error text.
        if ((code & 0xBF) != 0)
        {
            return text + "Неизвестная ошибка";
        }

        return "";
    }

    private static string GetError2Message(byte code)
    {
        string text = $"2-0x{code:X2}, ";

        if ((code & 0x01) != 0)
        {
            return text + "Закончились этикетки!";
        }

        if ((code & 0x02) != 0)
        {
            return text + "Залипание этикетки";
        }

        if ((code & 0x04) != 0)
        {
            return text + "Закончился риббон";
        }

        if ((code & 0x08) != 0)
        {
            return text + "Залипание риббона";
        }


        // Bit 0x10 has no text of its own here, so 0x50 falls through to the unknown-error case
        // below.
        if ((code & 0x20) != 0)
        {
            return text + "Открыта печатающая головка";
        }

        if ((code & 0xBF) != 0)
        {
            return text + "Неизвестная ошибка";
        }

        return "";
    }



        /// <summary>
        /// Needs at least four bytes. If the info byte is 0x45 but neither error byte has any bit
        /// set, a fixed general-error text is returned instead of two empty strings.
        /// </summary>
        public static string[] getErorList(byte[] berr)
        {

            if (berr[2] == 0x40 && (berr[3] == 0x40) && (berr[0] == 0x45))  
            return new[] {"Общая ошибка", "" };

            return new[] { GetError1Message(berr[2]), GetError2Message(berr[3]) };
        }

        public static string getWarning(byte[] berr)
        {
            return GetWarningMessage(berr[1]);
        }

        public static string getInfo(byte[] berr)
        {
            return GetInfoMessage(berr[0]);
        }
    }

}
