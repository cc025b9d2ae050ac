/*
 * Reads a per-user setting from a Windows print port monitor through the spooler's XcvData
 * interface. GetUlis opens a monitor handle and sends the user's SID as a UTF-16 string. The first
 * call learns the reply size and the second fetches the reply, whose first byte is read as the
 * flag. Every failure is logged and reported as false, so false also covers a query that could not
 * be made.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using QUANELIX.SharedRes.Classes;
 
namespace QUANELIX.SharedRes.Classes
{
    /// <summary>
    /// Class for accessing the DalroTo PrintToStorage port monitor.
    /// </summary>
    public class PortMonitor
    {
        // Name of the DalroTo port monitor
        private const string sTpfmsMonPortName = "DalroTo PrintToStorage";
        /// <summary>
        /// Data name passed to XcvData to select the query.
        /// </summary>
        private const string sDataNameUlis     = "ULIS";
 
        /// <summary>
        /// Call a port monitor function.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvData", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int XcvData(
             IntPtr handle,
             string dataName,
             IntPtr inputData,
             uint inputDataSize,
             IntPtr outputData,
             uint outputDataSize,
             out uint outputNeededSize,
             out uint status);
 
        /// <summary>
        /// No CharSet is given, so the printer name is marshalled as ANSI and the ANSI entry point
        /// is bound.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true)]
        static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
 
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        static extern int ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Private constructor, since the class is used only through its static method.
        /// </summary>
        private PortMonitor()
        {
        }

        /// <summary>
        /// Get the spooling/direct printing setting
        /// </summary>
        /// <returns>true: direct printing, false: spooling</returns>
        public static bool GetUlis(string sid)
        {
            // open port monitor
            string pPrinterName = string.Format(",XcvMonitor {0}", sTpfmsMonPortName);
            IntPtr hPrinter;
            // The ",XcvMonitor " prefix asks the spooler for a transceive handle to the named
            // monitor rather than to a printer.
            var res = OpenPrinter(pPrinterName, out hPrinter, IntPtr.Zero);
            if (res == 0 || hPrinter == IntPtr.Zero)
            {
                Logging.GetLogger().Error("OpenPrinter '{0}' failed with error code '{1}'. Last error: {2}", pPrinterName, res, new Win32Exception().Message);
                return false;
            }
 
            IntPtr pData = IntPtr.Zero;
            // Unmanaged copy of the SID, freed in the finally block together with the reply buffer
            // and the handle.
            IntPtr pInput = Marshal.StringToHGlobalUni(sid);
 
            bool bDirectPrinting;
            try
            {
                // Query for the needed output size
                uint iNeededSize, iStatus;
                // For example, a 10-character SID takes (10 + 1) * 2 = 22 bytes.
                uint iSizeInput = (uint)((sid.Length + 1) * 2); //+1 for null terminator, x2 for widechar string
                // The first call passes no output buffer and only asks for the size. It must
                // return exactly 1 and report a size other than 0; iNeededSize is unsigned, so the
                // <= 0 test only catches 0.
                if (1 != (res = XcvData(hPrinter, sDataNameUlis, pInput, iSizeInput, IntPtr.Zero, 0, out iNeededSize, out iStatus)) ||
                    iNeededSize <= 0)
                {
                    Logging.GetLogger().Error(
                        "1. XcvData call to '{0}' failed with error code '{1}' and status '{2}'. dwNeededSize: {3}.", 
                        pPrinterName, res, iStatus, iNeededSize);
                    return false;
                }
 
                // Now that we know the size, we can allocate memory
                pData = Marshal.AllocHGlobal((int)iNeededSize);
                // The second call fills the buffer, and this time the monitor's status must also
                // be 0.
                if (1 != (res = XcvData(hPrinter, sDataNameUlis, pInput, iSizeInput, pData, iNeededSize, out iNeededSize, out iStatus)) || iStatus != 0)
                {
                    Logging.GetLogger().Error(
                        "2. XcvData call to '{0}' failed with error code '{1}' and status '{2}'. dwNeededSize: {3}.", 
                        pPrinterName, res, iStatus, iNeededSize);
                    return false;
                }
 
                // Only the first reply byte is read, and any non-zero value means direct printing.
                bDirectPrinting = (0 != (byte)Marshal.PtrToStructure(pData, typeof(byte)));

                Logging.GetLogger().Info("GetUlis for {0} and sid: {1} returns {2}", pPrinterName, sid, bDirectPrinting);
            }
            finally
            {
                // Also runs on the early false returns inside the try; freeing IntPtr.Zero, when
                // no reply buffer was allocated, does nothing.
                Marshal.FreeHGlobal(pData);
                Marshal.FreeHGlobal(pInput);
                ClosePrinter(hPrinter);
            }

            return bDirectPrinting;
        }
    }
}
