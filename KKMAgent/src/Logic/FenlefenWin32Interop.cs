/*
 * Passes label-printer XML bytes to the native FenlefenWin32 library, adding the array length
 * itself and returning the native result unchanged.
 */
using System.Runtime.InteropServices;

namespace KKMAgent.Logic
{
    /// <summary>
    /// The label printer's Win32 library.
    /// </summary>
    static class FenlefenWin32Interop
    {
        [DllImport("FenlefenWin32", EntryPoint = "PrintFromXML")]
        private static extern int PrintFromXML(byte[] xml, int length);

        public static int PrintFromXML(byte[] xml)
        {
            return PrintFromXML(xml, xml.Length);
        }
    }
}
