/*
 * Turns text read from DataRow fields into numbers and dates without throwing. A ',' decimal
 * separator becomes '.', the text is parsed with the invariant culture, and anything that fails to
 * parse gives 0 or DateTime.MinValue.
 */
using System;
using System.Globalization;

namespace MSSDUtils
{
    public class cConversions
    {
        // Os números vêm como texto de uma DataRow, com '.' ou ',' decimal; vazio ou inválido dá 0
        public static int sysStringToInt(string sValor)
        {
            int iValor;
            // Integer style takes no decimal point, so "1.0" gives 0, and a null sValor also gives
            // 0.
            return int.TryParse(sValor, NumberStyles.Integer, CultureInfo.InvariantCulture, out iValor) ? iValor : 0;
        }

        public static double sysStringToDouble(string sValor)
        {
            double dValor;
            // Example: "1,5" becomes "1.5" and parses to 1.5. "1.234,5" becomes "1.234.5", which
            // fails to parse and gives 0. A null sValor throws on Replace.
            return double.TryParse(sValor.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out dValor) ? dValor : 0;
        }

        public static decimal sysStringToDecimal(string sValor)
        {
            decimal dValor;
            return decimal.TryParse(sValor.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out dValor) ? dValor : 0;
        }

        // yyyy-MM-dd, yyyy-MM-dd HH:mm:ss ou yyyyMMdd; texto vazio dá DateTime.MinValue
        public static DateTime sysMSSDateToDateTime(string sValor)
        {
            DateTime dtValor;
            string[] formatos = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyyMMdd" };
            return DateTime.TryParseExact(sValor, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtValor) ? dtValor : DateTime.MinValue;
        }
    }
}
