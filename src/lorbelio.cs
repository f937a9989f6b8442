/*
 * Drives a fiscal signing device over a serial port or UDP, and turns its replies into signature
 * lines, status values and A, B and C text files on disk. Each public entry point follows the same
 * pattern, either directly or through FSL_Command. A device string containing "COM" is first
 * checked with SerialPort and then opened as a Mycom at 115200 baud; any other string is used as
 * the IP address of a UdpClient on port 24222. The open device object then goes to
 * ExecuteMCommand, which picks FmuPrinter or ComFmuPrinter by the object's runtime type. Results
 * are short codes from Get_ErrorCode, but FSL_Refeed, FSL_Status and FSL_GetMachineNo can also
 * throw with the device's error text. The statics SysFun.BackupPosition1 and SysFun.GbAllTheZ are
 * shared state, and a reply text of "PD" always counts as a communication error (3).
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace lorbelio
{
    /// <summary>
    /// Exposed to COM under a fixed GUID with no generated class interface, so callers reach it
    /// through FiscalSignInterface. Every call opens and closes its own connection; no connection
    /// is kept between calls on an instance.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("FF749CF9-AD51-4cb2-B5BD-1C40D1E32692")]
    public class lorbelio : FiscalSignInterface
    {
        #region 公共方法

        #region FSL_Command
        /// <summary>
        /// Validates the inputs, reads the note to sign from sSignFile, opens the device named by
        /// sDevice and runs sCommand through ExecuteCommand. The ref arguments are filled only by
        /// the SIGN command. Returns 7 for a missing base directory, 2 for an absent or read-only
        /// sign file, 3 when the device cannot be opened or reached, and otherwise whatever
        /// ExecuteCommand returns.
        /// </summary>
        public short FSL_Command(string sABCDirectory, string sCommand, string sDevice, string sSignFile, ref string sSign, ref string sAFilePath, ref string sBFilePath)
        {
            #region 参数验证

            // Stays empty when no sign file is given, which is the case for the Z and CTL wrappers
            // below.
            string sNote = String.Empty;
            // sDevice must not be null. It is upper-cased here, before the try, so a lowercase
            // "com3" still takes the serial branch below.
            sDevice = sDevice.ToUpper();
            if (sABCDirectory == null || !Directory.Exists(sABCDirectory))
            {
                return (Get_ErrorCode(ErrorInfo.ERR_INVALIDBASEDIR));
            }

            // A null sSignFile is allowed and means there is no note; a non-null path must name an
            // existing, writable file.
            if (sSignFile != null && !File.Exists(sSignFile))
            {
                return (Get_ErrorCode(ErrorInfo.ERR_FILEIO_ERROR));
            }

            //Get the encoding of current file
            Encoding encoding = Encoding.Default;

            if (sSignFile != null)
            {
                if (SysFun.Is_ReadOnlyFile(sSignFile))
                {
                    return (Get_ErrorCode(ErrorInfo.ERR_FILEIO_ERROR));
                }

                encoding = SysFun.GetDefaultEncoding(sSignFile);
                sNote = SysFun.Fetch_Text(sSignFile, encoding);
                // Reset after reading: the note was decoded with the encoding detected from the
                // file, but ExecuteCommand, and through it Save_ABFile, always receives
                // Encoding.Default.
                encoding = Encoding.Default;
            }
            // Set only after validation passes. This static is shared by all entry points, and
            // FSL_GetLostB and FSL_GetLostC build their output paths from it.
            SysFun.BackupPosition1 = sABCDirectory;
            #endregion

            mylanguage.Set_Language("EN");

            SerialPort sPort = null;
            UdpClient uClient = null;
            Mycom comDevice = null;
            short iErrCode = Get_ErrorCode(ErrorInfo.ERR_SUCCESS);

            try
            {
                // A string such as "COM3" is a serial port name. Anything else must be an IP
                // address literal, because IPAddress.Parse below rejects host names and that
                // exception maps to 3.
                if (sDevice.Contains("COM"))        //串口通信
                {
                    // Opening and at once closing a SerialPort checks that the port can be opened
                    // before Mycom takes it. A failure returns 3 immediately, without sending
                    // anything to the device.
                    sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                    try
                    {
                        sPort.Open();
                        sPort.Close();
                        sPort.Dispose();
                        sPort = null;
                    }
                    catch
                    {
                        iErrCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                        return iErrCode;
                    }

                    // Waits 50 ms between releasing the checked port and opening the same port
                    // again through Mycom.
                    System.Threading.Thread.Sleep(50);
                    comDevice = new Mycom();
                    // The digits after "COM" are the port number; for example, "COM12" gives 12.
                    // Speed is fixed at 115200 baud with 8 data bits.
                    comDevice.PortNum = int.Parse(sDevice.Substring(3));
                    comDevice.BaudRate = 115200;
                    comDevice.ByteSize = 8;
                    // If Open throws, the outer catch gives 3, and the finally block skips Close
                    // because Opened is false.
                    comDevice.Open();
                    iErrCode = ExecuteCommand(comDevice, sDevice, sABCDirectory, sCommand, sNote, encoding, ref sSign, ref sAFilePath, ref sBFilePath);
                }
                else
                {
                    // The device is always addressed on UDP port 24222.
                    uClient = new UdpClient(sDevice, 24222);
                    uClient.Connect(IPAddress.Parse(sDevice), 24222);
                    iErrCode = ExecuteCommand(uClient, sDevice, sABCDirectory, sCommand, sNote, encoding, ref sSign, ref sAFilePath, ref sBFilePath);
                    uClient.Close();
                }
            }
            catch (Exception)
            {
                // The device could not be reached: a bad address, a port that will not open, a failed
                // connect.
                iErrCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
            }
            finally
            {
                // Only the serial device is closed here. Errors from Close are swallowed so they
                // cannot replace iErrCode.
                if (comDevice != null && comDevice.Opened)
                {
                    try
                    {
                        comDevice.Close();
                    }
                    catch
                    {
                    }
                }
            }
            return iErrCode;
        }
        #endregion FSL_Command

        #region FSL_SignDocument
        /// <summary>
        /// Signs the text held in sSignFile. sSign receives the formatted signature line, and
        /// sAFilePath and sBFilePath receive the files written by SysFun.Save_ABFile.
        /// </summary>
        public short FSL_SignDocument(string sABCDirectory, string sDevice, string sSignFile, ref string sSign, ref string sAFilePath, ref string sBFilePath)
        {
            return FSL_Command(sABCDirectory, "SIGN", sDevice, sSignFile, ref  sSign, ref  sAFilePath, ref  sBFilePath);
        }
        #endregion FSL_SignDocument

        #region FSL_IssueZreport
        /// <summary>
        /// Issues the Z command with no note. The signature and paths that FSL_Command fills are
        /// thrown away; the reply is stored through SysFun.Save_CFile.
        /// </summary>
        public short FSL_IssueZreport(string sABCDirectory, string sDevice)
        {
            string sSign = null, sAFilePath = null, sBFilePath = null;
            return FSL_Command(sABCDirectory, "Z", sDevice, null, ref sSign, ref sAFilePath, ref sBFilePath);
        }
        #endregion FSL_IssueZreport

        #region FSL_PopupControl
        /// <summary>
        /// Shows FmuServiceForm modally for the opened device. The code left in the form's IReturn
        /// becomes the result, and the connection is closed only after the form is dismissed.
        /// </summary>
        public short FSL_PopupControl(string sABCDirectory, string sDevice)
        {
            string sSign = null, sAFilePath = null, sBFilePath = null;
            return FSL_Command(sABCDirectory, "CTL", sDevice, null, ref sSign, ref sAFilePath, ref sBFilePath);
        }
        #endregion FSL_PopupControl

        #region FSL_GetLostB
        /// <summary>
        /// Rebuilds B files from signatures held on the device. It first asks for the signature
        /// count, then fetches each signature by index with the "$" request, and writes one _b.txt
        /// file per signature under the base directory. Nothing is written unless every index from
        /// 1 to the count was fetched, and files that already exist are left untouched.
        /// </summary>
        public short FSL_GetLostB(string sABCDirectory, string sDevice)//补签名
        {
            #region invalid argument check
            short iErrorCode = Get_ErrorCode(ErrorInfo.ERR_SUCCESS);
            // Unlike FSL_Command, this sets the shared base directory before checking it. sDevice
            // is not upper-cased, so the "COM" test below is case-sensitive.
            SysFun.BackupPosition1 = sABCDirectory;
            if (sABCDirectory == null || !Directory.Exists(sABCDirectory))
            {
                return (Get_ErrorCode(ErrorInfo.ERR_INVALIDBASEDIR));
            }
            #endregion invalid argument check

            List<Signature> listLostedB = new List<Signature>();
            List<int> listIndex = new List<int>();
            //get the day's signature count===============================
            SysFun.BackupPosition1 = sABCDirectory;
            // True only while the count is queried; it is cleared before the per-index requests.
            // An early return from that first loop leaves it set.
            SysFun.GbAllTheZ = true;
            int iSignCount = 0;
            // Runs exactly once. It sends index "1" and takes the reply's DailySignNumber as the
            // number of signatures to fetch.
            for (int i = 1; i <= 1; i++)
            {
                // Goes in as the request argument; afterwards the code expects ssig to hold the
                // reply, which it casts to Signature, or null.
                object ssig = i.ToString();
                string saCommandAckMet = null;
                SerialPort sPort = null;
                UdpClient uClient = null;
                Mycom comDevice = null;
                try
                {
                    if (sDevice.Contains("COM"))        //串口通信
                    {
                        sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                        try
                        {
                            sPort.Open();
                            sPort.Close();
                            sPort.Dispose();
                            sPort = null;
                        }
                        catch
                        {
                            iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                            return iErrorCode;
                        }

                        System.Threading.Thread.Sleep(50);
                        comDevice = new Mycom();
                        comDevice.PortNum = int.Parse(sDevice.Substring(3));
                        comDevice.BaudRate = 115200;
                        comDevice.ByteSize = 8;
                        comDevice.Open();
                        saCommandAckMet = ExecuteMCommand(comDevice, "$", ref ssig, true);
                    }
                    else
                    {
                        uClient = new UdpClient(sDevice, 24222);
                        uClient.Connect(IPAddress.Parse(sDevice), 24222);
                        saCommandAckMet = ExecuteMCommand(uClient, "$", ref ssig, true);
                        uClient.Close();
                    }
                }
                catch (Exception)
                {
                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                }
                finally
                {
                    if (comDevice != null && comDevice.Opened)
                    {
                        try
                        {
                            comDevice.Close();
                        }
                        catch
                        {
                        }
                    }
                }
                // ExecuteMCommand returns the text of any exception it caught, or an empty string.
                // "PD" becomes 3. Any other text leaves the code at 0, but the reply is then
                // ignored because the length check below fails.
                if (saCommandAckMet == "PD")//异常
                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                if (iErrorCode != Get_ErrorCode(ErrorInfo.ERR_SUCCESS))
                    return iErrorCode;
                // A null reply leaves iSignCount at 0, so the method returns 0 without writing
                // files.
                if (ssig == null)
                {
                    break;
                }
                else
                {
                    if (saCommandAckMet.Trim().Length == 0)
                    {
                        // Only an empty acknowledgement with a non-null reply sets the count. For
                        // example, 5 makes the second loop request "1" through "5".
                        iSignCount = Convert.ToInt32(((Signature)ssig).DailySignNumber);
                    }
                }
            }
            SysFun.GbAllTheZ = false;
            //===============================================
            if (iSignCount == 0) return iErrorCode;

            // One request per index from 1 to iSignCount. listIndex and listLostedB stay aligned
            // position by position, so listIndex[j] is the index of listLostedB[j].
            for (int i = 1; i <= iSignCount; i++)
            {
                object ssig = i.ToString();
                string saCommandAckMet = null;
                SerialPort sPort = null;
                UdpClient uClient = null;
                Mycom comDevice = null;
                try
                {
                    if (sDevice.Contains("COM"))        //串口通信
                    {
                        sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                        try
                        {
                            sPort.Open();
                            sPort.Close();
                            sPort.Dispose();
                            sPort = null;
                        }
                        catch
                        {
                            iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                            return iErrorCode;
                        }

                        System.Threading.Thread.Sleep(50);
                        comDevice = new Mycom();
                        comDevice.PortNum = int.Parse(sDevice.Substring(3));
                        comDevice.BaudRate = 115200;
                        comDevice.ByteSize = 8;
                        comDevice.Open();
                        saCommandAckMet = ExecuteMCommand(comDevice, "$", ref ssig, true);
                    }
                    else
                    {
                        uClient = new UdpClient(sDevice, 24222);
                        uClient.Connect(IPAddress.Parse(sDevice), 24222);
                        saCommandAckMet = ExecuteMCommand(uClient, "$", ref ssig, true);
                        uClient.Close();
                    }
                }
                catch (Exception)
                {
                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                }
                finally
                {
                    if (comDevice != null && comDevice.Opened)
                    {
                        try
                        {
                            comDevice.Close();
                        }
                        catch
                        {
                        }
                    }
                }
                if (saCommandAckMet == "PD")//异常
                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                if (iErrorCode != Get_ErrorCode(ErrorInfo.ERR_SUCCESS))
                    return iErrorCode;
                // A null reply stops the fetching early. The count check after the loop then
                // returns without writing any file.
                if (ssig == null)
                {
                    break;
                }
                else
                {
                    // Replies with non-empty acknowledgement text are dropped, which also makes
                    // the count check below fail.
                    if (saCommandAckMet.Trim().Length == 0)
                    {
                        Signature bSignature = (Signature)ssig;
                        listIndex.Add(i);
                        listLostedB.Add(bSignature);
                    }
                }
            }
            // All or nothing: unless every index produced a signature, no B file is written.
            // Because of this check, listIndex[j] always equals j + 1 in the loop below.
            if (iSignCount != listLostedB.Count) return iErrorCode;

            int iIndex = 0;
            foreach (Signature s in listLostedB)
            {
                // Reverses SignDate's three two-character groups, so "123456" becomes "563412".
                // This order is used for the folder name, the file name and the date in the file
                // body.
                string sd = s.SignDate.Substring(4, 2) + s.SignDate.Substring(2, 2) + s.SignDate.Substring(0, 2);
                int j = iIndex;
                // The name joins the serial number, the reordered date, NextZNumber and the index
                // (each passed to SysFun.Fetch_FormatString with 4), then "_b.txt". Each index
                // therefore gets its own file.
                string bFileName = s.DeviceSerialNumber + sd + SysFun.Fetch_FormatString(s.NextZNumber, 4) + SysFun.Fetch_FormatString(listIndex[j].ToString(), 4) + "_b.txt";
                iIndex++;

                // Files go under the return path of the base directory, in a folder per serial
                // number, then in a folder named "20" followed by the reordered date.
                string value = SysFun.Get_ReturnPath(SysFun.BackupPosition1) + "\\" + s.DeviceSerialNumber + "\\20" + sd;
                string saPath = value + "\\" + bFileName;

                // A newly created folder cannot hold the file yet, so the existence check is
                // needed only when the folder already existed. An existing B file is never
                // overwritten.
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                }
                else
                {
                    if (File.Exists(saPath))
                    {
                        continue;
                    }
                }

                // File.CreateText writes UTF-8 text and replaces nothing, because existing files
                // were skipped above.
                StreamWriter fileStream = File.CreateText(saPath);
                // Same layout as the sSign line built in the second ExecuteMCommand, with the
                // signature index in place of DailySignNumber: sign, index, ProgressiveNumber,
                // reordered date plus the first four characters of SignTime, and serial number,
                // separated by spaces.
                fileStream.Write(s.Sign + " " + SysFun.Fetch_FormatString(listIndex[j].ToString(), 4) + " " + SysFun.Fetch_FormatString(s.ProgressiveNumber, 8) + " " + s.SignDate.Substring(4, 2) + s.SignDate.Substring(2, 2) + s.SignDate.Substring(0, 2) + s.SignTime.Substring(0, 4) + " " + s.DeviceSerialNumber);
                fileStream.Close();
                fileStream.Dispose();
                fileStream = null;

            }
            return iErrorCode;
        }
        #endregion FSL_GetLostB

        #region FSL_Refeed
        /// <summary>
        /// Sends the "VERSION" request and discards the reply object. Returns 3 for connection
        /// failures or a "PD" reply, throws an Exception carrying any other non-empty reply text,
        /// and otherwise returns 0. sABCDirectory is stored in the shared static without being
        /// checked.
        /// </summary>
        public short FSL_Refeed(string sABCDirectory, string sDevice)
        {
            SerialPort sPort = null;
            UdpClient uClient = null;
            Mycom comDevice = null;
            sDevice = sDevice.ToUpper();
            string ret = "";
            object iRetStatus = null;
            mylanguage.Set_Language("EN");
            short iErrorCode = Get_ErrorCode(ErrorInfo.ERR_SUCCESS);
            SysFun.BackupPosition1 = sABCDirectory;
            try
            {
                if (sDevice.Contains("COM"))        //串口通信
                {
                    sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                    try
                    {
                        sPort.Open();
                        sPort.Close();
                        sPort.Dispose();
                        sPort = null;
                    }
                    catch
                    {
                        iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                        return iErrorCode;
                    }


                    System.Threading.Thread.Sleep(50);
                    comDevice = new Mycom();
                    comDevice.PortNum = int.Parse(sDevice.Substring(3));
                    comDevice.BaudRate = 115200;
                    comDevice.ByteSize = 8;
                    comDevice.Open();
                    ret = ExecuteMCommand(comDevice, "VERSION", ref iRetStatus, true);
                }
                else
                {
                    uClient = new UdpClient(sDevice, 24222);
                    uClient.Connect(IPAddress.Parse(sDevice), 24222);
                    ret = ExecuteMCommand(uClient, "VERSION", ref iRetStatus, true);
                    uClient.Close();
                }
            }
            catch (Exception)
            {
                iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
            }
            finally
            {
                if (comDevice != null && comDevice.Opened)
                {
                    try
                    {
                        comDevice.Close();
                    }
                    catch
                    {
                    }
                }
            }
            if (ret == "PD")//异常
                iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
            if (iErrorCode != Get_ErrorCode(ErrorInfo.ERR_SUCCESS))
                return iErrorCode;
            // Unlike the paths above, any other error text reaches the caller as an exception, not
            // as an error code.
            if (ret.Length > 0) throw new Exception(ret);
            return iErrorCode;
        }
        #endregion FSL_Refeed

        #region FSL_Status
        /// <summary>
        /// Sends "STATUS" and parses two hexadecimal status fields from the reply text into
        /// iStatus1 and iStatus2. Both are left unchanged on any error.
        /// </summary>
        public short FSL_Status(string sDevice, ref int iStatus1, ref int iStatus2)
        {
            SerialPort sPort = null;
            UdpClient uClient = null;
            Mycom comDevice = null;
            string ret = "";
            object iRetStatus = null;
            sDevice = sDevice.ToUpper();
            mylanguage.Set_Language("EN");
            short iErrorCode = Get_ErrorCode(ErrorInfo.ERR_SUCCESS);
            try
            {
                if (sDevice.Contains("COM"))        //串口通信
                {
                    sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                    try
                    {
                        sPort.Open();
                        sPort.Close();
                        sPort.Dispose();
                        sPort = null;
                    }
                    catch
                    {
                        iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                        return iErrorCode;
                    }
                    System.Threading.Thread.Sleep(50);
                    comDevice = new Mycom();
                    comDevice.PortNum = int.Parse(sDevice.Substring(3));
                    comDevice.BaudRate = 115200;
                    comDevice.ByteSize = 8;
                    comDevice.Open();
                    ret = ExecuteMCommand(comDevice, "STATUS", ref iRetStatus, true);
                }
                else
                {
                    uClient = new UdpClient(sDevice, 24222);
                    uClient.Connect(IPAddress.Parse(sDevice), 24222);
                    ret = ExecuteMCommand(uClient, "STATUS", ref iRetStatus, true);
                    uClient.Close();
                }
            }
            catch (Exception)
            {
                iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
            }
            finally
            {
                if (comDevice != null && comDevice.Opened)
                {
                    try
                    {
                        comDevice.Close();
                    }
                    catch
                    {
                    }
                }
            }
            if (ret == "PD")//异常
                iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
            if (iErrorCode != Get_ErrorCode(ErrorInfo.ERR_SUCCESS))
                return iErrorCode;
            // An empty acknowledgement means the request succeeded; any other text is thrown as an
            // exception.
            if (ret.Length == 0)
            {
                string s = iRetStatus.ToString();
                // Fields 1 and 2 after splitting on '/' are read as hexadecimal, so "A/1F/02"
                // gives iStatus1 31 and iStatus2 2. A null reply, fewer than three fields or
                // non-hex text throws here, outside the try.
                string[] arr = s.Split('/');
                string s1 = arr[1], s2 = arr[2];
                iStatus1 = Convert.ToInt32(s1, 16);
                iStatus2 = Convert.ToInt32(s2, 16);
            }
            else throw new Exception(ret);
            return iErrorCode;
        }
        #endregion FSL_Status

        #region FSL_GetLostC
        //CFile 如果存在的话不重新获取
        public short FSL_GetLostC(string sABCDirectory, string sDevice)
        {
            #region invalid argument check
            // Recovers C files. It reads the last Z closure number and the device serial number,
            // then fetches with "ZR" every closure that has no single local copy in the CFile
            // folder next to the executable. Finally it passes every local C file for that serial
            // to SysFun.Save_CSignFile. A copy already present once in CFile is not fetched again.
            short iErrorCode = Get_ErrorCode(ErrorInfo.ERR_SUCCESS);
            SysFun.BackupPosition1 = sABCDirectory;
            if (sABCDirectory == null || !Directory.Exists(sABCDirectory))
            {
                return (Get_ErrorCode(ErrorInfo.ERR_INVALIDBASEDIR));
            }
            #endregion invalid argument check

            List<string> listDeviceNo = new List<string>();
            // True only during the "ZZ" and "M" queries below; it is cleared before the "ZR"
            // fetches.
            SysFun.GbAllTheZ = true;
            int iLastZnum = 0;
            string sserialNo = "";
            // Runs once. "ZZ" with argument "1" returns a SummaryStatusInfo whose
            // LastZClosureNumber becomes iLastZnum; on success, the nested block asks for the
            // serial number with "M".
            for (int i = 1; i <= 1; i++)
            {
                object ssig = i.ToString();
                string saCommandAckMet = null;
                SerialPort sPort = null;
                UdpClient uClient = null;
                Mycom comDevice = null;
                try
                {
                    if (sDevice.Contains("COM"))        //串口通信
                    {
                        sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                        try
                        {
                            sPort.Open();
                            sPort.Close();
                            sPort.Dispose();
                            sPort = null;
                        }
                        catch
                        {
                            iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                            return iErrorCode;
                        }

                        System.Threading.Thread.Sleep(50);
                        comDevice = new Mycom();
                        comDevice.PortNum = int.Parse(sDevice.Substring(3));
                        comDevice.BaudRate = 115200;
                        comDevice.ByteSize = 8;
                        comDevice.Open();
                        saCommandAckMet = ExecuteMCommand(comDevice, "ZZ", ref ssig, true);
                    }
                    else
                    {
                        uClient = new UdpClient(sDevice, 24222);
                        uClient.Connect(IPAddress.Parse(sDevice), 24222);
                        saCommandAckMet = ExecuteMCommand(uClient, "ZZ", ref ssig, true);
                        uClient.Close();
                    }
                }
                catch (Exception)
                {
                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                }
                finally
                {
                    if (comDevice != null && comDevice.Opened)
                    {
                        try
                        {
                            comDevice.Close();
                        }
                        catch
                        {
                        }
                    }
                }
                if (saCommandAckMet == "PD")//异常
                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                if (iErrorCode != Get_ErrorCode(ErrorInfo.ERR_SUCCESS))
                    return iErrorCode;
                if (ssig == null)
                {
                    break;
                }
                else
                {
                    if (saCommandAckMet.Trim().Length == 0)
                    {
                        iLastZnum = Convert.ToInt32(((SummaryStatusInfo)ssig).LastZClosureNumber);

                        #region get serial ID
                        // The request argument is cleared for "M". comDevice is reset because the
                        // finally block above already closed the previous Mycom; sPort and uClient
                        // are reused.
                        ssig = null;
                        comDevice = null;
                        try
                        {
                            if (sDevice.Contains("COM"))        //串口通信
                            {
                                sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                                try
                                {
                                    sPort.Open();
                                    sPort.Close();
                                    sPort.Dispose();
                                    sPort = null;
                                }
                                catch
                                {
                                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                                    return iErrorCode;
                                }

                                System.Threading.Thread.Sleep(50);
                                comDevice = new Mycom();
                                comDevice.PortNum = int.Parse(sDevice.Substring(3));
                                comDevice.BaudRate = 115200;
                                comDevice.ByteSize = 8;
                                comDevice.Open();
                                saCommandAckMet = ExecuteMCommand(comDevice, "M", ref ssig, true);
                            }
                            else
                            {
                                uClient = new UdpClient(sDevice, 24222);
                                uClient.Connect(IPAddress.Parse(sDevice), 24222);
                                saCommandAckMet = ExecuteMCommand(uClient, "M", ref ssig, true);
                                uClient.Close();
                            }
                        }
                        catch (Exception)
                        {
                            iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                        }
                        finally
                        {
                            if (comDevice != null && comDevice.Opened)
                            {
                                try
                                {
                                    comDevice.Close();
                                }
                                catch
                                {
                                }
                            }
                        }
                        if (saCommandAckMet == "PD")//异常
                            iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                        if (iErrorCode != Get_ErrorCode(ErrorInfo.ERR_SUCCESS))
                            return iErrorCode;
                        if (ssig == null)
                        {
                            // A null "M" reply leaves the loop with sserialNo empty, so the method
                            // returns right after it.
                            break;
                        }
                        else
                        {
                            if (saCommandAckMet.Trim().Length == 0)
                            {
                                sserialNo = ssig.ToString();
                            }
                        }
                        #endregion get serial ID
                    }
                }
            }
            SysFun.GbAllTheZ = false;
            // Both values are needed: without the closure count there is nothing to fetch, and
            // without the serial number no file name can be built.
            if (iLastZnum == 0 || sserialNo.Length == 0)
            {
                return iErrorCode;
            }

            #region match explore local z files
            // C files are kept under the application's startup folder, not under sABCDirectory.
            string path = Application.StartupPath + "\\CFile";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            #region get from fp
            // This pattern has no wildcard, so it matches at most the one file named serial +
            // "_c.txt". The per-number check below runs whenever that count differs from
            // iLastZnum.
            if (Directory.GetFiles(path, sserialNo + "_c.txt").Length != iLastZnum)
            {
                List<int> listZToFetch = new List<int>();
                for (int num = 1; num <= iLastZnum; num++)
                {
                    // Keeps the last four digits of the zero-padded number: 7 gives "0007", and
                    // 12345 gives "000012345" and then "2345".
                    string strNum = "0000" + num;
                    strNum = strNum.Substring(strNum.Length - 4, 4);
                    // The ten '?' wildcards cover the six date and four time characters that the
                    // parsing loop below reads between the serial number and the closure number.
                    string[] arrFile = Directory.GetFiles(path, sserialNo + "".PadLeft(10, '?') + strNum + "_c.txt");

                    if (arrFile.Length == 0)
                    {
                        listZToFetch.Add(num);
                    }
                    else if (arrFile.Length > 1)
                    {
                        // For duplicates, every file except the first one listed is deleted, and
                        // the number is still fetched again.
                        for (int n = arrFile.Length - 1; n > 0; n--)
                        {
                            File.Delete(arrFile[n]);
                        }
                        listZToFetch.Add(num);
                    }
                    else
                    {
                        //only one
                    }
                }
                //get from fp

                for (int i = 0; i < listZToFetch.Count; i++)
                {
                    // Each missing or duplicated closure number is requested with "ZR". The
                    // returned Signature is passed, with the folder, to SysFun.Save_CompareCFile.
                    object ssig = listZToFetch[i].ToString();
                    string saCommandAckMet = null;
                    SerialPort sPort = null;
                    UdpClient uClient = null;
                    Mycom comDevice = null;
                    try
                    {
                        if (sDevice.Contains("COM"))        //串口通信
                        {
                            sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                            try
                            {
                                sPort.Open();
                                sPort.Close();
                                sPort.Dispose();
                                sPort = null;
                            }
                            catch
                            {
                                iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                                return iErrorCode;
                            }


                            System.Threading.Thread.Sleep(50);
                            comDevice = new Mycom();
                            comDevice.PortNum = int.Parse(sDevice.Substring(3));
                            comDevice.BaudRate = 115200;
                            comDevice.ByteSize = 8;
                            comDevice.Open();
                            saCommandAckMet = ExecuteMCommand(comDevice, "ZR", ref ssig, true);
                        }
                        else
                        {
                            uClient = new UdpClient(sDevice, 24222);
                            uClient.Connect(IPAddress.Parse(sDevice), 24222);
                            saCommandAckMet = ExecuteMCommand(uClient, "ZR", ref ssig, true);
                            uClient.Close();
                        }
                    }
                    catch (Exception)
                    {
                        iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                    }
                    finally
                    {
                        if (comDevice != null && comDevice.Opened)
                        {
                            try
                            {
                                comDevice.Close();
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (saCommandAckMet == "PD")//异常
                        iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                    if (iErrorCode != Get_ErrorCode(ErrorInfo.ERR_SUCCESS))
                        return iErrorCode;
                    // A null reply stops the remaining fetches, but the scan below still runs on
                    // whatever files exist.
                    if (ssig == null)
                    {
                        break;
                    }
                    else
                    {
                        if (saCommandAckMet.Trim().Length == 0)
                        {
                            // Only replies with an empty acknowledgement are saved. Others are
                            // skipped and not retried.
                            SysFun.Save_CompareCFile(path, (Signature)ssig);
                        }
                    }
                }
            }
            #endregion get from fp


            // Every C file whose name starts with the serial number is turned back into a
            // Signature and forwarded, including files that existed before this call.
            String[] cFiles = Directory.GetFiles(path, sserialNo + "*_c.txt");

            for (int i = 0; i < cFiles.Length; i++)
            {
                string fpath = cFiles[i];
                Signature sZSignatureInfo = new Signature();
                string fname = Path.GetFileName(fpath);
                sZSignatureInfo.DeviceSerialNumber = sserialNo;
                // After the serial prefix, the name holds six date characters, four time
                // characters and the four-digit closure number. For "123456" + "7890" + "0003" +
                // "_c.txt", the date becomes "563412", the time "7890" and NextZNumber "0003". A
                // name with fewer than 14 characters after the serial makes Substring throw out of
                // the method.
                fname = fname.Substring(sserialNo.Length, fname.Length - sserialNo.Length);
                sZSignatureInfo.SignDate = fname.Substring(0, 6);
                sZSignatureInfo.SignDate = sZSignatureInfo.SignDate.Substring(4, 2) + sZSignatureInfo.SignDate.Substring(2, 2) + sZSignatureInfo.SignDate.Substring(0, 2);
                sZSignatureInfo.SignTime = fname.Substring(6, 4);
                sZSignatureInfo.NextZNumber = fname.Substring(10, 4);
                // The signature text is the file's contents, read by SysFun.Fetch_Txt.
                sZSignatureInfo.Sign = SysFun.Fetch_Txt(cFiles[i]);
                // listDeviceNo starts empty and is the same list for every call in this loop.
                SysFun.Save_CSignFile(SysFun.BackupPosition1, sZSignatureInfo, listDeviceNo);
            }
            #endregion match explore local z files

            return iErrorCode;
        }
        #endregion FSL_GetLostC

        #region FSL_GetMachineNo
        /// <summary>
        /// Reads the device serial number with the "M" request, the same request FSL_GetLostC uses,
        /// and writes its text to sMachineNo.
        /// </summary>
        public short FSL_GetMachineNo(string sDevice, ref string sMachineNo)
        {
            SerialPort sPort = null;
            UdpClient uClient = null;
            Mycom comDevice = null;
            string ret = "";
            object iRetStatus = null;
            sDevice = sDevice.ToUpper();
            mylanguage.Set_Language("EN");
            short iErrorCode = Get_ErrorCode(ErrorInfo.ERR_SUCCESS);
            try
            {
                if (sDevice.Contains("COM"))        //串口通信
                {
                    sPort = new SerialPort(sDevice, 115200, Parity.None, 8, StopBits.One);
                    try
                    {
                        sPort.Open();
                        sPort.Close();
                        sPort.Dispose();
                        sPort = null;
                    }
                    catch
                    {
                        iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                        return iErrorCode;
                    }


                    System.Threading.Thread.Sleep(50);
                    comDevice = new Mycom();
                    comDevice.PortNum = int.Parse(sDevice.Substring(3));
                    comDevice.BaudRate = 115200;
                    comDevice.ByteSize = 8;
                    comDevice.Open();
                    ret = ExecuteMCommand(comDevice, "M", ref iRetStatus, true);
                    // iRetStatus must be non-null here. If it is null, the catch below returns 3
                    // and sMachineNo stays unchanged.
                    sMachineNo = iRetStatus.ToString();
                }
                else
                {
                    uClient = new UdpClient(sDevice, 24222);
                    uClient.Connect(IPAddress.Parse(sDevice), 24222);
                    ret = ExecuteMCommand(uClient, "M", ref iRetStatus, true);
                    // A null reply is reported as 3 here too, with sMachineNo unchanged.
                    sMachineNo = iRetStatus.ToString();
                    uClient.Close();
                }
            }
            catch (Exception)
            {
                iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
            }
            finally
            {
                if (comDevice != null && comDevice.Opened)
                {
                    try
                    {
                        comDevice.Close();
                    }
                    catch
                    {
                    }
                }
            }
            if (ret == "PD")//异常
                iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
            if (iErrorCode != Get_ErrorCode(ErrorInfo.ERR_SUCCESS))
                return iErrorCode;
            // A non-empty acknowledgement other than "PD" is thrown, and sMachineNo may already
            // hold a value when that happens.
            if (ret.Length > 0) throw new Exception(ret);
            return iErrorCode;
        }
        #endregion FSL_GetMachineNo

        #endregion Public Methods

        #region 内部方法

        #region public region

        #region function region

        #region ExecuteCommand
        /// <summary>
        /// Maps public command names to device commands. "SIGN" becomes "S", while "Z" and "X" pass
        /// through; all three go to the second ExecuteMCommand. "CTL" opens the service form, and
        /// any other name, including a different letter case, returns 1. Exceptions become codes
        /// here: a "PD" message gives 3, anything else gives 4.
        /// </summary>
        private short ExecuteCommand(object oDevice, string sDevice, string sABCDirectory, string sCommand, string sNote, Encoding encoding, ref string sSign, ref string sAFilePath, ref string sBFilePath)
        {
            sDevice = sDevice.ToUpper();
            short iErrorCode = Get_ErrorCode(ErrorInfo.ERR_SUCCESS);

            try
            {
                switch (sCommand)
                {
                    case "SIGN":
                        iErrorCode = ExecuteMCommand(oDevice, sABCDirectory, "S", sNote, encoding, ref sSign, ref sAFilePath, ref sBFilePath);
                        break;
                    case "Z":
                        iErrorCode = ExecuteMCommand(oDevice, sABCDirectory, "Z", sNote, encoding, ref sSign, ref sAFilePath, ref sBFilePath);
                        break;
                    case "X":
                        iErrorCode = ExecuteMCommand(oDevice, sABCDirectory, "X", sNote, encoding, ref sSign, ref sAFilePath, ref sBFilePath);
                        break;
                    case "CTL":
                        // The form receives this instance and the open device object. ShowDialog
                        // blocks until the form closes; then IReturn supplies the result code and
                        // the form is disposed.
                        FmuServiceForm frmFmuService = new FmuServiceForm();
                        frmFmuService.sPrinter = this;
                        frmFmuService.ODevice = oDevice;
                        frmFmuService.ShowDialog();
                        iErrorCode = frmFmuService.IReturn;
                        frmFmuService.Dispose();
                        frmFmuService = null;
                        break;
                    default:
                        iErrorCode = Get_ErrorCode(ErrorInfo.ERR_BADARGUMENT);
                        break;
                }
            }
            catch (Exception exc)
            {
                // Exceptions from the second ExecuteMCommand or from SysFun's file saving land
                // here. Only the exact message "PD" counts as a communication error.
                if (exc.Message == "PD")
                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_COMMUNICATION_ERROR);
                else
                    iErrorCode = Get_ErrorCode(ErrorInfo.ERR_UNRECOVERABLE_ERROR);
            }

            return iErrorCode;
        }
        #endregion ExecuteCommand

        #region ExecuteMCommand
        /// <summary>
        /// 执行M
        /// </summary>
        internal string ExecuteMCommand(object oDevice, string sCommand, ref object sObject, bool bCheck)//2016-06-01 M改接口读写
        {
            // Sends one request and returns the text of any exception it raised, or an empty
            // string. Callers read the reply back from sObject, treat an empty result with a
            // non-null sObject as success, and treat "PD" as a communication error.
            string serr = "";
            try
            {
                // Exact type test: a UdpClient goes to FmuPrinter, and anything else is cast to
                // Mycom. Any other object type throws InvalidCastException, which is caught and
                // returned as its message.
                if (oDevice.GetType() == typeof(UdpClient))
                {
                    FmuPrinter obj = new FmuPrinter();
                    obj.SDNP_REQUEST((UdpClient)oDevice, sCommand, ref sObject, true);
                    // A null and a non-null reply both return an empty string; the null check only
                    // ends the method early.
                    if (sObject == null)
                    {
                        return "";
                    }  
                }
                else
                {
                    ComFmuPrinter comObj = new ComFmuPrinter();
                    comObj.SDNP_REQUEST((Mycom)oDevice, sCommand, ref sObject, true);
                    if (sObject == null)
                    {
                        return "";
                    }
                }
            }
            catch (Exception exc)
            {
                serr = exc.Message ;
            }
            return serr;
        }
        #endregion ExecuteMCommand

        #region ExecuteMCommand(2)
        /// <summary>
        /// 执行M
        /// </summary>
        private short ExecuteMCommand(object oDevice, string sABCDirectory, string sCommand, string sNote, Encoding sEncoding, ref string sSign, ref string sAFilePath, ref string sBFilePath)
        {
            #region 参数初始化
            // Runs "S", "Z" or "X" on an open device and handles the reply. For "S" it builds
            // sSign and writes the A and B files, for "Z" it saves a C file, and for "X" it only
            // checks that a reply came back. Unlike the string overload, it catches nothing from
            // the request, so exceptions reach ExecuteCommand.
            short iErrorCode = Get_ErrorCode(ErrorInfo.ERR_SUCCESS);
            object sObject = null;

            // Only the sign request sends the note text; "Z" and "X" send null.
            if (sCommand == "S")
            {
                sObject = sNote;
            }
            #endregion 参数初始化
            if (oDevice.GetType() == typeof(UdpClient))
            {
                FmuPrinter obj = new FmuPrinter();
                obj.SDNP_REQUEST((UdpClient)oDevice, sCommand, ref sObject, true);
                // A null reply is reported as a bad argument (1), not as a communication error.
                if (sObject == null)
                {
                    return (Get_ErrorCode(ErrorInfo.ERR_BADARGUMENT));
                }
            }
            else
            {
                ComFmuPrinter comObj = new ComFmuPrinter();
                comObj.SDNP_REQUEST((Mycom)oDevice, sCommand, ref sObject, true);
                if (sObject == null)
                {
                    return (Get_ErrorCode(ErrorInfo.ERR_BADARGUMENT));
                }
            }

            if (sCommand == "S")
            {
                // The cast throws if the reply is not a Signature, and ExecuteCommand turns that
                // into 4.
                Signature sSignatureInfo = (Signature)sObject;
                // Built from the reply, joined by spaces: Sign; DailySignNumber and
                // ProgressiveNumber passed to Fetch_FormatString with 4 and 8; the SignDate groups
                // reversed ("123456" to "563412") followed by the first four characters of
                // SignTime; and the serial number.
                sSign = sSignatureInfo.Sign
                    + " " + SysFun.Fetch_FormatString(sSignatureInfo.DailySignNumber, 4)
                    + " " + SysFun.Fetch_FormatString(sSignatureInfo.ProgressiveNumber, 8)
                    + " " + sSignatureInfo.SignDate.Substring(4, 2) + sSignatureInfo.SignDate.Substring(2, 2) + sSignatureInfo.SignDate.Substring(0, 2)
                    + sSignatureInfo.SignTime.Substring(0, 4) + " " + sSignatureInfo.DeviceSerialNumber;

                try
                {
                    // sNote and sEncoding are passed on for writing the A and B files. Any failure
                    // there returns 2, while sSign keeps its new value.
                    SysFun.Save_ABFile(sSignatureInfo, sABCDirectory, sEncoding, sNote, ref  sAFilePath, ref  sBFilePath);
                }
                catch
                {
                    return (Get_ErrorCode(ErrorInfo.ERR_FILEIO_ERROR));
                }
            }

            if (sCommand == "Z")
            {
                // The type check is exact, so a reply of any other type, even one derived from
                // Signature, returns 1.
                if (!(sObject.GetType() == typeof(Signature)))
                    return (Get_ErrorCode(ErrorInfo.ERR_BADARGUMENT));

                // Save_CFile is called with the same argument whether or not DailySignNumber is a
                // non-zero integer, and its exceptions are not caught here.
                if (SysFun.IsInteger(((Signature)sObject).DailySignNumber) && int.Parse(((Signature)sObject).DailySignNumber) != 0)
                {
                    SysFun.Save_CFile((Signature)sObject);
                }
                else
                {
                    SysFun.Save_CFile((Signature)sObject);
                }
            }
            return iErrorCode;
        }
        #endregion ExecuteMCommand

        #region Get_ErrorCode

        /// <summary>
        /// Translates an ErrorInfo value into the numeric code returned to callers, from 0 for
        /// success to 10 for an invalid input file. A value not listed falls through and also gives
        /// 0, the same as success.
        /// </summary>
        private short Get_ErrorCode(ErrorInfo errorInfo)
        {
            short iErrorCode = 0;
            switch (errorInfo)
            {
                case ErrorInfo.ERR_SUCCESS:
                    iErrorCode = 0;
                    break;
                case ErrorInfo.ERR_BADARGUMENT:
                    iErrorCode = 1;
                    break;
                case ErrorInfo.ERR_FILEIO_ERROR:
                    iErrorCode = 2;
                    break;
                case ErrorInfo.ERR_COMMUNICATION_ERROR:
                    iErrorCode = 3;
                    break;
                case ErrorInfo.ERR_UNRECOVERABLE_ERROR:
                    iErrorCode = 4;
                    break;
                case ErrorInfo.ERR_UNEXPECTED_ERROR:
                    iErrorCode = 5;
                    break;
                case ErrorInfo.ERR_INVALIDDEVICEID:
                    iErrorCode = 6;
                    break;
                case ErrorInfo.ERR_INVALIDBASEDIR:
                    iErrorCode = 7;
                    break;
                case ErrorInfo.ERR_DEVFILELOAD_ERR:
                    iErrorCode = 8;
                    break;
                case ErrorInfo.ERR_NOTSELECTED:
                    iErrorCode = 9;
                    break;
                case ErrorInfo.ERR_INVALIDINPUTFILE:
                    iErrorCode = 10;
                    break;

            }
            return iErrorCode;
        }

        #endregion Get_ErrorCode

        #endregion function region

        #endregion public region

        #endregion 内部方法


    }
}
