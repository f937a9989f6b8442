using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace lorbelio
{
    /// <summary>
    /// Shared state and helpers of the library: the backup root, the refeed flags, text and file
    /// helpers, the device's code page, and the A, B and C files.
    /// </summary>
    internal static class SysFun
    {
        /// <summary>
        /// The backup root of the A, B and C files; every FSL_ call sets it.
        /// </summary>
        public static string BackupPosition1;
        public static bool GbAllTheZ = false;
        public static bool FirstRefeed = true;

        // The device's Greek code page. Byte 0x80 stands for itself: it carries an escaped '/'.
        private static readonly Encoding Greek = Encoding.GetEncoding(1253);

        public static string Fetch_FormatString(string s, int n)
        {
            return s.PadLeft(n, '0');
        }

        public static string Fetch_Text(string path, Encoding encoding)
        {
            return File.ReadAllText(path, encoding);
        }

        /// <summary>
        /// The text's lines, split at CR LF or LF; each one becomes one line of a sign block.
        /// </summary>
        public static string[] Fetch_Text(string text)
        {
            return text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        public static string Fetch_Txt(string path)
        {
            return File.ReadAllText(path);
        }

        public static Encoding GetDefaultEncoding(string path)
        {
            return BOMStream.GetEncoding(path);
        }

        public static Encoding GetEncoding()
        {
            return Encoding.Default;
        }

        public static bool Is_ReadOnlyFile(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }

        public static bool IsInteger(string s)
        {
            int value;
            return int.TryParse(s, out value);
        }

        /// <summary>
        /// Control bytes are not sent in a sign line.
        /// </summary>
        public static bool IsValid(byte b)
        {
            return b >= 0x20;
        }

        public static char Get_GreekChar(byte b)
        {
            return b == 0x80 ? (char)0x80 : Greek.GetChars(new byte[] { b })[0];
        }

        public static byte Fetch_GreekByte(char c)
        {
            return c == (char)0x80 ? (byte)0x80 : Greek.GetBytes(new char[] { c })[0];
        }

        /// <summary>
        /// "" for the success code "00", else the code itself.
        /// </summary>
        public static string GetErrorCode(string code)
        {
            return code == "00" ? "" : code;
        }

        public static string GetErrorInfo(string code)
        {
            return string.Format(mylanguage.GetString("ErrorInfo"), code);
        }

        /// <summary>
        /// Sixteen flags, "1" or "0": bits 0 to 7 of status word 1 (reply field 1, hex), then bits
        /// 0 to 7 of word 2 (field 2), in the order of DataSignStatus's checkboxes.
        /// </summary>
        public static List<string> Fetch_Status(string reply)
        {
            string[] fields = reply.Split('/');
            List<string> flags = new List<string>();
            for (int w = 1; w <= 2; w++)
            {
                int word = Convert.ToInt32(fields[w], 16);
                for (int bit = 0; bit < 8; bit++)
                {
                    flags.Add(((word >> bit) & 1).ToString());
                }
            }
            return flags;
        }

        public static string Get_ReturnPath(string path)
        {
            return path.EndsWith("\\") ? path.Substring(0, path.Length - 1) : path;
        }

        /// <summary>
        /// Writes the A file (the note) and the B file (the signature line) into
        /// dir\SERIAL\20yyMMdd\, named SERIAL + yyMMdd + Z number + daily number.
        /// </summary>
        public static void Save_ABFile(Signature sig, string dir, Encoding encoding, string note, ref string aPath, ref string bPath)
        {
            string name = Fetch_DateFolder(dir, sig) + "\\" + sig.DeviceSerialNumber + Fetch_Date(sig)
                + Fetch_FormatString(sig.NextZNumber, 4) + Fetch_FormatString(sig.DailySignNumber, 4);
            aPath = name + "_a.txt";
            bPath = name + "_b.txt";
            File.WriteAllText(aPath, note, encoding);
            File.WriteAllText(bPath, sig.Sign + " " + Fetch_FormatString(sig.DailySignNumber, 4) + " " + Fetch_FormatString(sig.ProgressiveNumber, 8)
                + " " + Fetch_Date(sig) + sig.SignTime.Substring(0, 4) + " " + sig.DeviceSerialNumber);
        }

        /// <summary>
        /// Writes a closure's sign into root\SERIAL\20yyMMdd\ as its C file.
        /// </summary>
        public static void Save_CSignFile(string root, Signature sig, List<string> listDeviceNo)
        {
            File.WriteAllText(Fetch_DateFolder(root, sig) + "\\" + Fetch_CFileName(sig), sig.Sign);
        }

        public static void Save_CFile(Signature sig)
        {
            Save_CSignFile(BackupPosition1, sig, null);
        }

        /// <summary>
        /// Writes a closure's C file directly into the cache folder path.
        /// </summary>
        public static void Save_CompareCFile(string path, Signature sig)
        {
            File.WriteAllText(path + "\\" + Fetch_CFileName(sig), sig.Sign);
        }

        /// <summary>
        /// Issues a Z report on the device at address ("ip:port", or a port "COMn").
        /// </summary>
        public static void PrintZReport(string address)
        {
            new lorbelio().FSL_IssueZreport(BackupPosition1, address.Split(':')[0]);
        }

        // SignDate is ddMMyy; the files use yyMMdd.
        private static string Fetch_Date(Signature sig)
        {
            return sig.SignDate.Substring(4, 2) + sig.SignDate.Substring(2, 2) + sig.SignDate.Substring(0, 2);
        }

        private static string Fetch_DateFolder(string root, Signature sig)
        {
            string folder = Get_ReturnPath(root) + "\\" + sig.DeviceSerialNumber + "\\20" + Fetch_Date(sig);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string Fetch_CFileName(Signature sig)
        {
            return sig.DeviceSerialNumber + Fetch_Date(sig) + sig.SignTime.Substring(0, 4) + Fetch_FormatString(sig.NextZNumber, 4) + "_c.txt";
        }
    }
}
