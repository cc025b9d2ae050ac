/*
 * Reads a job-info record from an NTFS alternate data stream attached to a given file and turns it
 * into the version, displayName and driverName properties. Read opens the stream through the
 * native CreateFileW call, reads it whole, decodes it as UTF-16 and hands the text to
 * ParseInfoString, which scans newline-separated TAG=value lines. A missing, empty or oversized
 * stream yields false, while a failed read is logged and rethrown as QuanelixException.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using NLog;
using QUANELIX.SharedRes.Classes;
using QUANELIX.SharedRes.Exceptions;


namespace QUANELIX.LorroRo.Tools
{
    public class JobInfoHandler
    {
        // constants
        private const string JobinfoStreamName = "FMPSINFO";

        // tags for main infoset
        private const string JI_TAG_VER = "VERSION=";
        private const string JI_TAG_ID = "ID=";
        private const string JI_TAG_DISPNAME = "DISPLAYNAME=";
        private const string JI_TAG_DRIVER = "DRIVER=";
        private const string JI_TAG_PRINTER = "PRINTER=";
        private const string JI_TAG_EMF = "EMF=";

        // tags for additional info since version 2 or 3
        private const string JI_TAG2_PORT = "PORT=";
        private const string JI_TAG2_MONITORMACHINENAME = "MONITORMACHINENAME=";
        private const string JI_TAG2_USERNAME = "USERNAME=";
        private const string JI_TAG2_JOBMACHINENAME = "JOBMACHINENAME=";
        private const string JI_TAG2_TIMESTAMP = "TIMESTAMP=";
        private const string JI_TAG2_DURATION = "DURATION=";
        private const string JI_TAG2_PAGES = "PAGES=";
        private const string JI_TAG2_COPIES = "COPIES=";
        private const string JI_TAG2_UNCOMPRESSEDSIZE = "UNCOMPRESSEDSIZE=";
        private const string JI_TAG2_DEVMODE = "DEVMODE=";
        private const string JI_TAG3_PUTONHOLD = "PUTONHOLD=";


        // properties with the parsed information
        public int version { get; set; }
        public string displayName { get; set; }
        public string driverName { get; set; }

        public bool Read(string fileName)
        {
            // The "file:stream" form addresses the named alternate data stream of the file rather
            // than its main content.
            string name = $"{fileName}:{JobinfoStreamName}";
            string infoString;
            // With OPEN_EXISTING no stream is created, so a file without this stream gives an
            // invalid handle; 128u is FILE_ATTRIBUTE_NORMAL.
            using (SafeFileHandle sfh = NativeMethods.CreateFileW(name, NativeMethods.GENERIC_READ, NativeMethods.FILE_SHARE_READ, IntPtr.Zero,
                    NativeMethods.OPEN_EXISTING, 128u, IntPtr.Zero))
            {
                if (sfh.IsInvalid)
                {
                    // The Win32 error becomes an HRESULT, so a missing stream (error 2) is logged
                    // as 0x80070002 in unsigned form.
                    uint errorCode = (uint) Marshal.GetHRForLastWin32Error();
                    Logging.GetLogger().Error("Could not open additional JobInfos for job <{0}>. Error: {1}", name, errorCode);
                    return false;
                }
                using (var rd = new FileStream(sfh, FileAccess.Read))
                {
                    long length = rd.Length;
                    // The upper bound is needed because the buffer size and the Read count are
                    // int.
                    if (length == 0 || length > Int32.MaxValue)
                    {
                        Logging.GetLogger().Error("No job info found in <{0}> (size: {1}).", name, length);
                        rd.Close();
                        return false;
                    }

                    Byte[] jobInfo = new Byte[length];
                    try
                    {
                        rd.Read(jobInfo, 0, (int)length);
                        rd.Close();
                        // Encoding.Unicode is UTF-16 little-endian, so each character takes two
                        // bytes of the stream.
                        infoString = Encoding.Unicode.GetString(jobInfo);
                        Logging.GetLogger().Trace("Successfully read job information from  <{0}>: {1}.", name, infoString);
                    }
                    catch (Exception e)
                    {
                        string message = $"Reading job information from  <{name}> failed with error {e.Message}.";
                        Logging.GetLogger().Error(message);
                        throw new QuanelixException(message, e);
                    }
                }                            
            }

            return ParseInfoString(infoString);
        }

        /// <summary>
        /// Properties are only assigned for tags that are found, so after an earlier call on the
        /// same instance, values not present in the new text keep their old contents.
        /// </summary>
        private bool ParseInfoString(string infoString)
        {
            if (infoString == null)
            {
                return false;
            }

            if (infoString.Length == 0)
            {
                Logging.GetLogger().Error("Could not parse job info because of zero length");
                return false;
            }

            // Splitting only on '\n' leaves a trailing '\r' on each value when the text uses CRLF
            // line ends.
            string[] attributes = infoString.Split('\n');
            foreach (string s in attributes)
            {
                Logging.GetLogger().Trace("Parsing job info line <{0}>", s);
                // The match ignores case in the current culture, so "version=3" sets version to 3.
                if (s.StartsWith(JI_TAG_VER, true, null))
                {
                    // A non-numeric value makes Convert.ToInt32 throw FormatException, which
                    // leaves Read uncaught.
                    version = Convert.ToInt32(s.Substring(JI_TAG_VER.Length));
                    Logging.GetLogger().Trace("   got jobInfo version <{0}>", version);
                }
                else if (s.StartsWith(JI_TAG_DISPNAME, true, null))
                {

                    displayName = s.Substring(JI_TAG_DISPNAME.Length);
                    Logging.GetLogger().Trace("   got jobInfo displayName <{0}>", displayName);
                }
                else if (s.StartsWith(JI_TAG_DRIVER, true, null))
                {
                    driverName = s.Substring(JI_TAG_DRIVER.Length);
                    Logging.GetLogger().Trace("   got jobInfo driverName <{0}>", driverName);
                }
            }

            // True is returned even when no line carried a known tag.
            return true;
        }
    }
}
