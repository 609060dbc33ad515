/*
 * Reports the executing assembly's four-part version number as a string.
 */
using System.Reflection;

namespace IxdeRo
{
    public class Versao
    {
        public string getVersao()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
