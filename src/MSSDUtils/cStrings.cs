namespace MSSDUtils
{
    public class cStrings
    {
        // Os primeiros n caracteres, ou o texto todo quando é mais curto
        public static string sysLeft(string sTexto, int n)
        {
            return sTexto.Length <= n ? sTexto : sTexto.Substring(0, n);
        }
    }
}
