/*
 * Hands label XML, encoded as UTF-8 bytes, to FenlefenWin32Interop.PrintFromXML and always returns
 * true.
 */
using System.Text;

namespace KKMAgent.Logic
{
    static class FenlefenWin32
    {
        public static bool PrintFromXml(string xml)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            FenlefenWin32Interop.PrintFromXML(bytes);

            return true;
        }
    }
}
