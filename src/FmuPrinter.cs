/*
 * Talks to a signing device through framed binary packets, over a connected UdpClient or, when
 * ComPort is set, a serial port. SDNP_REQUEST is the entry point: it repeats a query frame and a
 * sync frame until each is accepted, then runs the steps of the named operation. Each step goes
 * through SDNP_SEND_REQUEST, which puts a 12-byte header before the payload from SendCommand,
 * retries invalid replies and parses the reply with Get_CommandReturn. FSNNumber is shared by all
 * frames and is advanced after most accepted exchanges. Device errors travel as exceptions whose
 * message is the code, and Check_Valid can run a nested refeed that replays backed-up receipts
 * through recursive SDNP_REQUEST calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Net;
using Microsoft.VisualBasic;
using System.IO;

namespace lorbelio
{
    /// <summary>
    /// Every frame it sends carries the current FSNNumber, so the counter is state shared by every
    /// request made through one instance, including the nested requests a refeed makes.
    /// </summary>
    sealed class FmuPrinter
    {
        /// <summary>
        /// Starts at 100, the same value the "REST" handling in SDNP_SEND_REQUEST restores. Only
        /// its low 16 bits reach the frame header, through Fetch_FrameSequenceNumber.
        /// </summary>
        private int iNumber = 100;
        /// <summary>
        /// Read only while gbSignHasTotalGst is set, to fill the total and GST fields of the
        /// end-of-block command; nothing in this class assigns it.
        /// </summary>
        public RecRule gRecRule;
        /// <summary>
        /// Set from field 4 of each 'a' reply in Get_DeviceSerialNumber. Since 'a' opens every
        /// request except STATUS, it follows the most recent serial-number reply that parsed.
        /// </summary>
        public bool gbSignHasTotalGst = false;
        /// <summary>
        /// Public and never changed in this class; Get_DeviceSerialNumber reads it to decide
        /// whether the 'a' reply goes through Check_Valid.
        /// </summary>
        public bool GbFirstExecute = true;

        /// <summary>
        /// Plain access to the counter: Fetch_FSN advances it through this property and the "REST"
        /// handling resets it.
        /// </summary>
        public int FSNNumber
        {
            get { return iNumber; }
            set { iNumber = value; }
        }
        /// <summary>
        /// Stored in SysFun rather than in the instance, so every reader of SysFun.FirstRefeed sees
        /// the same latch. Check_Valid clears it before a refeed so the nested requests cannot
        /// start another, and SDNP_REQUEST sets it back after printing the Z report.
        /// </summary>
        public bool FirstRefeed
        {
            get
            {
                return SysFun.FirstRefeed;

            }
            set
            {
                SysFun.FirstRefeed = value;
            }
        }

#region " NP_SocketCommand() "
        /// <summary>
        /// Runs one named operation (sCase) and hands its result back through oObject, which also
        /// carries the input: receipt text for "S" and "R", a string whose characters become
        /// command bytes for "$" and "ZR", a string argument for the report reads, a date for
        /// "DateTime" and a myHeaderInfo for "SETH". A failed step returns with oObject null and no
        /// exception; device errors end in the catch block, which maps them to "DateLimit", "Sign:"
        /// plus the code, "PD" or "Unhandled", or swallows them.
        /// </summary>
        public void SDNP_REQUEST(UdpClient udpClient ,string sCase, ref object oObject, bool bCheck)
        {
            string sContent = oObject == null ? "" : oObject.ToString();
            // These inputs are copied out of oObject here because the 'a' request below overwrites
            // oObject with the serial-number reply before any case runs. "$", "ZR" and the four
            // report reads call ToString on it, so for them a null oObject throws
            // NullReferenceException before any frame is sent.
            myHeaderInfo? headerInfo = sCase == "SETH" ? (myHeaderInfo?)oObject : null;
            string sB = sCase == "$" || sCase == "ZR" ? oObject.ToString() : null;
            string sC = sCase == "GETF" || sCase == "GETZ" || sCase == "ReadZ" || sCase == "ReadF" ? oObject.ToString() : null;
            // DateTime sets the clock to oObject's "ddMMyy/HHmm", or reads it when oObject is null.
            string strDate = sCase == "DateTime" && oObject != null ? oObject.ToString() : null;
            #region " Refeed Header and Set "
            // Both handshakes loop without limit: an invalid reply just repeats the frame and only
            // an accepted one advances the counter. A timeout ("PD" from Receive) or a sequence
            // mismatch ("REST") throws out of the loop, and since these lines sit before the try,
            // such exceptions reach the caller unmapped.
            while (true) if (SDNP_QUERY(ref udpClient)) { Fetch_FSN(); break; }
            // The sync frame differs from the query only in header bytes 4-5 (0x11 instead of
            // 0x00); neither carries a payload, so both have length zero and the checksum of an
            // empty array.
            while (true) if (SDNP_SYNC(ref udpClient)) { Fetch_FSN(); break; }
            #endregion

            byte[] ReplyDataPacket = null;
            try
            {
                // The outer switch compares sCase exactly, so only "STATUS" avoids the
                // serial-number request; every other value goes to default, where the inner switch
                // matches it trimmed and upper-cased. A value the inner switch does not know still
                // runs the 'a' request and returns with oObject holding the serial number.
                switch (sCase)
                {
                    case "STATUS":
                        // The reply comes back as raw text from Get_FMUStatus, without error-code
                        // or refeed checks. Unlike the other steps, success here returns without
                        // calling Fetch_FSN.
                        if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('?', null), ref ReplyDataPacket, ref oObject, '?')) return;
                        oObject = null;
                        break;
                    default:
                        #region " M Command "
                        // Read only by the "Z" case, which sets it to false before deciding its
                        // value.
                        bool bDailyZReport = true;
                        // The 'a' request opens every non-STATUS operation; its parse sets
                        // gbSignHasTotalGst and, unless GbFirstExecute is true, runs Check_Valid,
                        // so a refeed can start here. "M" ends right after it with oObject holding
                        // the serial field.
                        if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('a', null), ref ReplyDataPacket, ref oObject, 'a'))
                        {
                            Fetch_FSN();
                            if (sCase == "M") return;
                        }
                        else
                        {
                            oObject = null;
                            return;
                        }
                        string sReport = "";
                        #endregion

                        // Lets one call run a second inner case: "SETH" sets it with sCase changed
                        // to "GETH", so the header just written is read back in the same call
                        // without another handshake or 'a' request.
                        bool bRepeat;
                        do
                        {
                        bRepeat = false;
                        switch (sCase.Trim().ToUpper())
                        {
                            #region " $, ZR, F, GetF, GetZ, ReadF, ReadZ, Version, DateTime "
                            case "$":
                                // Each character of sB is boxed as a char and Get_SignEntryCommand
                                // turns it into one byte with Convert.ToByte, which throws
                                // OverflowException above 255. For sB "12" the payload is '$',
                                // '/', 0x31, 0x32, and the reply is parsed into a Signature by
                                // Get_LastSign.
                                char[] cValue = sB.ToCharArray();
                                List<object> o = new List<object>();
                                for (int i = 0; i < cValue.Length; i++) o.Add(cValue[i]);
                                object[] sValue = o.ToArray();
                                
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('$', sValue), ref ReplyDataPacket, ref oObject, '$')) { Fetch_FSN(); } else { oObject = null; return; }
                                break;
                            case "ZR":
                                // Same character-to-byte packing as "$", sent with 'R';
                                // Get_ReadClosureData parses the reply into a Signature.
                                // Check_Valid calls this case with the last Z closure number as
                                // text.
                                cValue = sB.ToCharArray();
                                o = new List<object>();
                                for (int i = 0; i < cValue.Length; i++) o.Add(cValue[i]);
                                sValue = o.ToArray();
                                
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('R', sValue), ref ReplyDataPacket, ref oObject, 'R')) { Fetch_FSN(); } else { oObject = null; return; }
                                break;
                            case "F":
                                // Sends the bare 'F' command; Get_Test only checks the error code,
                                // so success leaves oObject true.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('F', null), ref ReplyDataPacket, ref oObject, 'F')) { Fetch_FSN(); } else { oObject = null; return; }
                                break;
                            case "GETF":
                                // oObject is cleared so that a success with no parsed payload (a
                                // header-only reply, or error "11") leaves null rather than the
                                // serial number from the 'a' step.
                                oObject = null;
                                ReplyDataPacket = null;

                                // The payload is 'f', '/' and then sC's characters, each cast to a
                                // byte; the reply is only checked for an error code, so success
                                // leaves oObject true.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('f', new object[] { sC }), ref ReplyDataPacket, ref oObject, 'f')) { Fetch_FSN(); }
                                else { oObject = null; return; }
                                break;
                            case "GETZ":
                                oObject = null;
                                ReplyDataPacket = null;

                                // Same shape as "GETF" with 'z'; Get_HeadInfoStatus only checks
                                // the code.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('z', new object[] { sC }), ref ReplyDataPacket, ref oObject, 'z')) { Fetch_FSN(); }
                                else { oObject = null; return; }
                                break;
                            case "READZ":
                                oObject = null;
                                ReplyDataPacket = null;

                                // The first 'n' reply is only checked for a code;
                                // SDNP_SEND_REQUEST then collects the follow-up frames into one
                                // string, which becomes oObject.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('n', new object[] { sC }), ref ReplyDataPacket, ref oObject, 'n')) { Fetch_FSN(); }
                                else { oObject = null; return; }
                                break;
                            case "READF":
                                oObject = null;
                                ReplyDataPacket = null;

                                // Same collection as "READZ", for 'm'.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('m', new object[] { sC }), ref ReplyDataPacket, ref oObject, 'm')) { Fetch_FSN(); }
                                else { oObject = null; return; }
                                break;
                            case "VERSION":
                                oObject = null;
                                ReplyDataPacket = null;

                                // sC is null for this case and Get_FMUVersionCommand ignores it;
                                // oObject ends as the backslash-joined fields from Get_FMUVersion.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('v', new object[] { sC }), ref ReplyDataPacket, ref oObject, 'v')) { Fetch_FSN(); }
                                else { oObject = null; return; }
                                break;
                            case "DATETIME":
                                oObject = null; ReplyDataPacket = null;

                                // With no date given, the read command 't' is sent and oObject
                                // ends as the two clock fields joined; with a date, 'T' sends "T/"
                                // plus the date's characters and oObject ends true.
                                char cClock = strDate == null ? 't' : 'T';
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand(cClock, new object[] { strDate }), ref ReplyDataPacket, ref oObject, cClock)) { Fetch_FSN(); }
                                else { oObject = null; return; }
                                break;
                            #endregion

                            #region " S(Sales), R(Return), ZZ(Summary Status Info.), Z, X, GetH(Header Info.), SetH(Header Info.) "
                            // A sale reads the serial number and summary status, reads the clock,
                            // reads the serial again, aborts any open block with '^', opens block
                            // type "0" with '{', sends each text line with '@', reads the summary
                            // for the closure number, and closes with '}', whose Signature is the
                            // result.
                            case "S":
                                oObject = null;
                                ReplyDataPacket = null;

                                #region " Begin a Sign Block "
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('a', null), ref ReplyDataPacket, ref oObject, 'a')) { Fetch_FSN(); } else { oObject = null; return; }
                                #endregion

                                #region " Issue a Sales Receipt "
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z'))
                                {
                                    Fetch_FSN();
                                    // The cast holds because Get_CommandReturn routes 'Z' replies
                                    // to Get_SummaryStatusInfo.
                                    SummaryStatusInfo mySSI = (SummaryStatusInfo)oObject;
                                    sReport = "LastZClosureNumber:" + mySSI.LastZClosureNumber + "\n\r" +
                                              "DailyNumberOfSignatures:" + mySSI.DailyNumberOfSignatures + "\n\r" +
                                              "CurrentSignatureBlockCount:" + mySSI.CurrentSignatureBlockCount + "\n\r" +
                                              "RemainingDailySignatures:" + mySSI.RemainingDailySignatures + "\n\r" +
                                              "TotalProgressiveNumberOfSignatures" + mySSI.TotalProgressiveNumberOfSignatures + "\n\r";
                                }
                                else
                                {
                                    oObject = null;
                                    return;
                                }

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('t', null), ref ReplyDataPacket, ref oObject, 't')) { Fetch_FSN(); }
                                else { oObject = null; return; }

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('a', null), ref ReplyDataPacket, ref oObject, 'a')) { Fetch_FSN(); }
                                else { oObject = null; return; }

                                // '^' aborts any sign block left open, so the '{' below starts
                                // from a closed block.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('^', null), ref ReplyDataPacket, ref oObject, '^')) { Fetch_FSN(); }
                                else { oObject = null; return; }

                                // Get_BeginDataSignCommand knows only "0" and "1"; the "R" flow
                                // opens "1".
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('{', new object[] { "0" }), ref ReplyDataPacket, ref oObject, '{')) { Fetch_FSN(); }
                                else { oObject = null; return; }

                                // SysFun.Fetch_Text splits the receipt text into the lines sent
                                // one '@' command each; Get_SignTextBlockCommand encodes each with
                                // Encoding.Default and drops the bytes SysFun.IsValid rejects.
                                string[] ss = SysFun.Fetch_Text(sContent);
                                for (int i = 0; i < ss.Length; i++)
                                {
                                    if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('@', new object[] { ss[i] }), ref ReplyDataPacket, ref oObject, '@')) { Fetch_FSN(); }
                                    else
                                    {
                                        // When a line is refused the counter still advances, the
                                        // open block is aborted with '^' (its own result ignored)
                                        // and the sale ends with a null result, so the device is
                                        // not left with a half-filled block.
                                        Fetch_FSN();
                                        if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('^', null), ref ReplyDataPacket, ref oObject, '^')) { }
                                        oObject = null;
                                        return;
                                    }
                                }

                                SummaryStatusInfo ssiInfo;
                                // The summary is read again after the lines so the Signature below
                                // can be given the current LastZClosureNumber.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z'))
                                {
                                    ssiInfo = (SummaryStatusInfo)oObject;
                                    Fetch_FSN();
                                }
                                else
                                {
                                    Fetch_FSN();
                                    if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('^', null), ref ReplyDataPacket, ref oObject, '^')) { }
                                    oObject = null;
                                    return;
                                }

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('}', null), ref ReplyDataPacket, ref oObject, '}'))
                                {
                                    Fetch_FSN();
                                    // '}' replies go through Get_EndSignBlock; the closure number
                                    // read just above is copied in and oObject is reassigned so
                                    // the caller gets the updated Signature.
                                    Signature mySign = (Signature)oObject;
                                    mySign.LastZClosureNumber = ssiInfo.LastZClosureNumber;
                                    oObject = mySign;
                                }
                                else
                                {
                                    Fetch_FSN();
                                    if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('^', null), ref ReplyDataPacket, ref oObject, '^')) { }
                                    oObject = null;
                                    return;
                                }
                                #endregion
                                break;

                            // A return follows the sale flow but begins block type "1" and skips
                            // the extra summary and clock reads. The refeed in Check_Valid replays
                            // backed-up receipts through this case.
                            case "R":
                                oObject = null;
                                ReplyDataPacket = null;

                                #region " Begin a Sign Block "
                                // Here the abort '^' is a required step: if it fails, the return
                                // ends with null before any block is opened.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('^', null), ref ReplyDataPacket, ref oObject, '^')) { Fetch_FSN(); } else { oObject = null; return; }
                                #endregion

                                #region " Issue a Sales Receipt "
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('{', new object[] { "1" }), ref ReplyDataPacket, ref oObject, '{')) { Fetch_FSN(); } else { oObject = null; return; }

                                ss = SysFun.Fetch_Text(sContent);
                                for (int i = 0; i < ss.Length; i++)
                                {
                                    if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('@', new object[] { ss[i] }), ref ReplyDataPacket, ref oObject, '@')) { Fetch_FSN(); }
                                    else
                                    {
                                        Fetch_FSN();
                                        if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('^', null), ref ReplyDataPacket, ref oObject, '^')) { }
                                        oObject = null;
                                        return;
                                    }
                                }

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z'))
                                {
                                    // As in the sale, this summary read supplies the closure
                                    // number copied into the Signature after '}'.
                                    ssiInfo = (SummaryStatusInfo)oObject;
                                    Fetch_FSN();
                                }
                                else
                                {
                                    Fetch_FSN();
                                    if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('^', null), ref ReplyDataPacket, ref oObject, '^')) { }
                                    oObject = null;
                                    return;
                                }

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('}', null), ref ReplyDataPacket, ref oObject, '}'))
                                {
                                    Fetch_FSN();
                                    Signature mySign = (Signature)oObject;
                                    mySign.LastZClosureNumber = ssiInfo.LastZClosureNumber;
                                    oObject = mySign;
                                }
                                else
                                {
                                    Fetch_FSN();
                                    if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('^', null), ref ReplyDataPacket, ref oObject, '^')) { }
                                    oObject = null;
                                    return;
                                }
                                #endregion
                                break;

                            // Returns the SummaryStatusInfo from 'Z'; Check_Valid reads
                            // LastZClosureNumber from it during a refeed.
                            case "ZZ":
                                ReplyDataPacket = null;

                                #region " Begin a Sign Block "
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('a', null), ref ReplyDataPacket, ref oObject, 'a')) { Fetch_FSN(); } else { oObject = null; return; }
                                #endregion

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z')) { Fetch_FSN(); } else { oObject = null; return; }
                                break;

                            // The closure sequence reads serial, summary, clock and summary again
                            // to set bDailyZReport, optionally syncs once more, reads serial and
                            // summary again, sends '$' for the non-zero case only, sends 'x' with
                            // bytes 0x32, 0x2F, 0x30, pauses five seconds and reads closure data
                            // with 'R'.
                            case "Z":
                                ReplyDataPacket = null;

                                #region " Begin a Sign Block "
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('a', null), ref ReplyDataPacket, ref oObject, 'a')) { Fetch_FSN(); } else { oObject = null; return; }
                                #endregion

                                #region " Z-Daily, Z-Monthly, Z-Yearly "
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z')) { Fetch_FSN(); } else { oObject = null; return; }
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('t', null), ref ReplyDataPacket, ref oObject, 't')) { Fetch_FSN(); } else { oObject = null; return; }

                                bDailyZReport = false;
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z'))
                                {
                                    Fetch_FSN();

                                    SummaryStatusInfo mySSI = (SummaryStatusInfo)oObject;
                                    // int.Parse throws FormatException on a non-numeric count,
                                    // which the catch turns into a warning box and "Unhandled".
                                    // With FirstRefeed set and a zero count the user must confirm
                                    // with OK, Cancel being the default button; Cancel ends the
                                    // call with null. A zero count without FirstRefeed sets
                                    // bDailyZReport silently, and a non-zero count leaves it
                                    // false.
                                    if (FirstRefeed && int.Parse(mySSI.DailyNumberOfSignatures) == 0)
                                    {
                                        if (MessageBox.Show(mylanguage.GetString("ZReportInfo")
                                            , "",
                                            MessageBoxButtons.OKCancel,
                                            MessageBoxIcon.Information,
                                            MessageBoxDefaultButton.Button2)
                                            == DialogResult.OK)
                                            bDailyZReport = true;
                                        else
                                        { oObject = null; return; }
                                    }
                                    else if (int.Parse(mySSI.DailyNumberOfSignatures) == 0)
                                        bDailyZReport = true;
                                }
                                else
                                {
                                    oObject = null;
                                    return;
                                }

                                // The extra sync runs only for the zero-count case and, like those
                                // at the top of the method, repeats until accepted.
                                if (bDailyZReport)
                                    while (true) if (SDNP_SYNC(ref udpClient)) { Fetch_FSN(); break; }

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('a', null), ref ReplyDataPacket, ref oObject, 'a')) { Fetch_FSN(); }
                                else { oObject = null; return; }
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z')) { Fetch_FSN(); }
                                else { oObject = null; return; }

                                if (!bDailyZReport)
                                {
                                    // Sent only when the daily count was non-zero: '$' with the
                                    // single byte 0x30.
                                    if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('$', new object[] { 0x30 }), ref ReplyDataPacket, ref oObject, '$')) { Fetch_FSN(); }
                                    else { oObject = null; return; }
                                }

                                // The 'x' payload differs from the "X" case only in its first
                                // byte, 0x32 here against 0x31 there.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('x', new object[] { 0x32, 0x2F, 0x30 }), ref ReplyDataPacket, ref oObject, 'x')) { Fetch_FSN(); }
                                else { oObject = null; return; }

                                // The thread blocks for five seconds between the report command
                                // and the closure read.
                                Thread.Sleep(5000);

                                // 'R' with byte 0x30 reads closure data; its Signature is the
                                // value "Z" returns.
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('R', new object[] { 0x30 }), ref ReplyDataPacket, ref oObject, 'R')) { Fetch_FSN(); }
                                else { oObject = null; return; }
                                #endregion
                                break;

                            // Same opening as "Z" (serial, summary) but with no decision, closure
                            // read or pause before the report; oObject ends as Get_XZReport's
                            // bool.
                            case "X":
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('a', null), ref ReplyDataPacket, ref oObject, 'a')) { Fetch_FSN(); } else { oObject = null; return; }
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z')) { Fetch_FSN(); } else { oObject = null; return; }

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('x', new object[] { 0x31, 0x2F, 0x30 }), ref ReplyDataPacket, ref oObject, 'x')) { Fetch_FSN(); } else { oObject = null; return; }

                                Thread.Sleep(5000);
                                break;

                            // The header comes from 'h'; the summary, clock and version reads
                            // around it overwrite oObject, so the header is kept in myGetHeader
                            // and put back at the end. If any of the four reads fails, the result
                            // is null.
                            case "GETH":
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('Z', null), ref ReplyDataPacket, ref oObject, 'Z')) { Fetch_FSN(); } else { oObject = null; return; }

                                myHeaderInfo myGetHeader;
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('h', null), ref ReplyDataPacket, ref oObject, 'h'))
                                {
                                    myGetHeader = (myHeaderInfo)oObject;
                                    Fetch_FSN();
                                }
                                else { oObject = null; return; }

                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('t', null), ref ReplyDataPacket, ref oObject, 't')) { Fetch_FSN(); } else { oObject = null; return; }
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('v', null), ref ReplyDataPacket, ref oObject, 'v')) { Fetch_FSN(); } else { oObject = null; return; }
                                oObject = myGetHeader;

                                break;
                            case "SETH":
                                // headerInfo was taken from the caller's oObject before the 'a'
                                // request replaced it; Send_HeaderInfo casts it back to
                                // myHeaderInfo.
                                oObject = headerInfo;
                                if (SDNP_SEND_REQUEST(ref udpClient, SendCommand('H', new object[] { oObject }), ref ReplyDataPacket, ref oObject, 'H')) { Fetch_FSN(); } else { oObject = null; return; }
                                sCase = "GETH";
                                bRepeat = true;
                                break;
                                #endregion
                        }
                        }
                        while (bRepeat);
                        break;
                }
            }
            catch (Exception ex)
            {
                #region " Error code check"
                // "RR" means Check_Valid has finished a refeed. A Z report is printed for the
                // device's address, FirstRefeed is set back on, and the exception is not rethrown.
                // oObject comes back null, since the request that met the refeed was not carried out.
                if (ex.Message.Trim() == "RR")
                {
                    #region " Loop~Refeeding data "
                    oObject = null;
                    // The three-second pause precedes SysFun.PrintZReport, which is given the
                    // device address rather than this connection.
                    Thread.Sleep(3000);
                    SysFun.PrintZReport(Fetch_DeviceAddress(udpClient));
                    FirstRefeed = true;
                    #endregion
                }
                else if (ex.Message.Trim() == "VerfiyFailure") { }
                else if (ex.Message.Trim() == "14" || ex.Message.Trim() == "24" || ex.Message.Trim() == "18")
                {
                    // FirstRefeed is held false while SysFun.PrintZReport runs, so any Check_Valid
                    // reached meanwhile skips the refeed; it is set true again before the caller
                    // gets "DateLimit".
                    FirstRefeed = false;
                    SysFun.PrintZReport(Fetch_DeviceAddress(udpClient));
                    FirstRefeed = true;
                    throw new Exception("DateLimit");
                }
                else
                {
                    // For a sale, the listed codes are rethrown as "Sign:" plus the code, with a
                    // warning box for all of them except "PD"; other codes fall through to the
                    // handling below.
                    if (sCase.Trim() == "S")
                    {
                        switch (ex.Message)
                        {
                            case "OB": case "1A": case "1B": case "1C": case "1D": case "20": case "23": case "PD":
                                if (ex.Message != "PD")
                                {
                                    MessageBox.Show(SysFun.GetErrorInfo(ex.Message), "DataSign", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                throw new Exception("Sign:" + ex.Message);
                        }
                    }
                    // A timeout during STATUS, M or VERSION is silent; every other error shows
                    // SysFun.GetErrorInfo's text. Either way oObject is null and the caller gets
                    // "PD" for a timeout and "Unhandled" for anything else.
                    if (ex.Message == "PD" && (sCase == "STATUS" || sCase == "M" || sCase == "VERSION"))
                    { }
                    else
                    {
                        string strErrorCode = SysFun.GetErrorInfo(ex.Message);
                        MessageBox.Show(strErrorCode, "DataSign", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    oObject = null;
                    throw new Exception(ex.Message == "PD" ? "PD" : "Unhandled");
                }
                #endregion
            }
        }
        #endregion

        #region " NPSDP_SocketEvent() "
        #region " Query "
        /// <summary>
        /// Sends a header-only frame of kind 0 and waits half a second; true only for a reply
        /// Check_ReceivedDataValid accepts, whose payload is dropped. A timeout throws "PD" and a
        /// sequence mismatch "REST", neither caught here.
        /// </summary>
        bool SDNP_QUERY(ref UdpClient udpClient)
        {
            byte[] SendDataPacket = Fetch_SendHeaderInfo(0, this.FSNNumber, null);
            Send(udpClient, SendDataPacket);

            byte[] ReplyDataPacket = null;

            byte[] receiveData = Receive(udpClient, 500);

            if (Check_ReceivedDataValid(SendDataPacket, receiveData, ref ReplyDataPacket))//DataCheckSum
              { return true; }
            else return false;
        }
        #endregion

        #region " SYNC "
        /// <summary>
        /// Same as SDNP_QUERY with kind 1. SDNP_SEND_REQUEST also runs it until accepted after
        /// resetting the counter to 100.
        /// </summary>
        bool SDNP_SYNC(ref UdpClient udpClient)
        {
            byte[] SendDataPacket = Fetch_SendHeaderInfo(1, this.FSNNumber, null);
            Send(udpClient, SendDataPacket);

            byte[] ReplyDataPacket = null;

            byte[] receiveData = Receive(udpClient, 500);
            if (Check_ReceivedDataValid(SendDataPacket, receiveData, ref ReplyDataPacket))//DataCheckSum
             { return true; }
            else return false;
        }
        #endregion

        #region " Transport "
        /// <summary>
        /// The serial port that ComFmuPrinter hands in; null for a UDP device.
        /// </summary>
        internal Mycom ComPort;

        void Send(UdpClient udpClient, byte[] DataPacket)
        {
            // UdpClient.Send without an endpoint needs a client already connected to the device.
            if (ComPort != null) ComPort.Write(DataPacket);
            else udpClient.Send(DataPacket, DataPacket.Length);
        }

        /// <summary>
        /// One reply frame, or "PD" when none comes within iTimeout ms. On the serial port the
        /// frame is the 12-byte header, then the payload length its bytes 6-7 give; fewer bytes
        /// than asked is no answer.
        /// </summary>
        byte[] Receive(UdpClient udpClient, int iTimeout)
        {
            if (ComPort != null)
            {
                byte[] header = ComPort.Read(12);
                if (header.Length < 12) throw new Exception("PD");
                // Bytes 6 and 7 are little-endian, as Fetch_DataLen writes them: 0x05, 0x01 means
                // 5 + 256 = 261 payload bytes.
                int iLength = header[6] + header[7] * 256;
                byte[] frame = new byte[12 + iLength];
                header.CopyTo(frame, 0);
                byte[] data = ComPort.Read(iLength);
                if (data.Length < iLength) throw new Exception("PD");
                data.CopyTo(frame, 12);
                return frame;
            }
            // On UDP one datagram is one frame. The wait is on the asynchronous receive's handle;
            // EndReceive fills RemoteIpEndPoint with the sender.
            IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            var asyncResult = udpClient.BeginReceive(null, null);
            if (!asyncResult.AsyncWaitHandle.WaitOne(iTimeout, true)) { throw new Exception("PD"); }
            // A refused datagram (nothing listens at the device's address) is no answer either.
            try { return udpClient.EndReceive(asyncResult, ref RemoteIpEndPoint); }
            catch (SocketException) { throw new Exception("PD"); }
        }

        /// <summary>
        /// The address SysFun.PrintZReport reaches the device by: "ip:port", or "COMn".
        /// </summary>
        string Fetch_DeviceAddress(UdpClient udpClient)
        {
            return ComPort != null ? "COM" + ComPort.PortNum : udpClient.Client.RemoteEndPoint.ToString();
        }
        #endregion

        #region " SEND_REQUEST "
        /// <summary>
        /// Sends one request and parses its reply into sObject, returning true on success and false
        /// after seven invalid replies or, under SysFun.GbAllTheZ, codes "15" and "1F". The header
        /// is rebuilt each attempt from the current FSNNumber, which only the resync here advances;
        /// callers call Fetch_FSN after it. Error codes from the reply are rethrown with the code
        /// as message, and ReplyDataPacket gets the accepted payload.
        /// </summary>
        bool SDNP_SEND_REQUEST(ref UdpClient udpClient, byte[] RequestDataPacket, ref byte[] ReplyDataPacket, ref object sObject, char cCase)
        {
            int count = 0;
            while (true)
            {
                count++;
                // Kind 2 marks a request, and passing the payload puts its length and checksum
                // into the header. Payload 'Z' (0x5A) gives length bytes 0x01, 0x00 and checksum
                // 0x5A + 0xAA55 = 0xAAAF, sent as 0xAF, 0xAA.
                byte[] SendDataPacket = Fetch_SendHeaderInfo(2, this.FSNNumber, RequestDataPacket);
                // The joined buffer is also what Check_ReceivedDataValid compares the reply's
                // sequence bytes against.
                byte[] MyDataPacket = new byte[SendDataPacket.Length + RequestDataPacket.Length];
                for (int i = 0; i < SendDataPacket.Length; i++)
                {
                    MyDataPacket[i] = SendDataPacket[i];
                }
                for (int i = 0; i < RequestDataPacket.Length; i++)
                {
                    MyDataPacket[SendDataPacket.Length + i] = RequestDataPacket[i];

                }
                Send(udpClient, MyDataPacket);

                byte[] receiveDataByte = null;

                // Five-second timeout; "PD" from here is outside the try below and leaves the
                // method directly.
                byte[] receiveData = Receive(udpClient, 5000);

                #region " Check receiveData for ERROR CODE"
                try
                {
                    // Can also throw "REST" for a sequence mismatch, which the outer catch
                    // handles.
                    if (Check_ReceivedDataValid(MyDataPacket, receiveData, ref receiveDataByte))//DataCheckSum
                    {
                        ReplyDataPacket = receiveDataByte;
                        #region " ReplyDataPacket = 0 then Exit Function "
                        // A valid reply with no payload counts as success and leaves sObject as it
                        // was.
                        if (ReplyDataPacket != null && ReplyDataPacket.Length > 0)
                        {
                            try
                            {
                                // Get_CommandReturn picks the parser by the command character;
                                // parsers raise the device code as the exception message, and
                                // those built on Check_Valid can also start a refeed.
                                sObject = Get_CommandReturn(ref udpClient, ReplyDataPacket, cCase);
                                #region " Memory extensions "
                                // For 'm' and 'n' the first reply is only a status. The data comes
                                // in further frames, each answered with a "B" frame, until one
                                // whose number field is zero; the texts are joined into sObject.
                                if (cCase == 'm' || cCase == 'n')
                                {
                                    #region " Memory extensions "
                                    List<string> list = new List<string>();
                                    bool start = true;
                                    bool finished = false;
                                    string lastMessageString = null;

                                    do
                                    {
                                        // From the second pass on, the answer built for a
                                        // non-final frame is sent before waiting again.
                                        if (!start)
                                        { Send(udpClient, MyDataPacket); }

                                        #region " Received data while (true) "
                                        while (true)
                                        {
                                            // Frames here use a one-second timeout; a "PD" timeout
                                            // ends the whole request through the catch below,
                                            // dropping what was collected.
                                            receiveData = Receive(udpClient, 1000);
                                            string mystring = "";
                                            for (int i = 0; i < receiveData.Length; i++)
                                            {
                                                mystring += SysFun.Get_GreekChar(receiveData[i]).ToString();
                                            }
                                            // Frames shorter than 16 characters are skipped
                                            // without an answer, and the wait repeats.
                                            if (mystring.Length < 16){ continue;}
                                            // Text from position 16 on is kept, but a frame whose
                                            // text equals the previous one is not added again.
                                            if (lastMessageString != mystring.Substring(16, mystring.Length-16))
                                            {
                                                list.Add(mystring.Substring(16, mystring.Length - 16));
                                                lastMessageString = mystring.Substring(16, mystring.Length - 16);
                                            }
                                            #region " Response and command information line 2 "
                                            string sPacketHeader = mystring.Substring(0, 16);
                                            // Characters 12-15 are parsed as a decimal number and
                                            // characters 4-11 are echoed back; Convert.ToInt32
                                            // throws FormatException when they are not digits.
                                            int msgNumber = Convert.ToInt32(sPacketHeader.Substring(12, 4));
                                            string sContent = sPacketHeader.Substring(4, 8);
                                            if (msgNumber != 0)
                                            {
                                                #region " Report data required "
                                                // The answer is "B", a three-digit checksum, then
                                                // the echoed characters: for "12345678" it is
                                                // "B16412345678". It is sent as raw bytes with no
                                                // 12-byte header and does not advance FSNNumber; a
                                                // non-zero number keeps it for the next outer pass.
                                                string SendString = "B" + Fetch_ReadFiscalDataCheckSum(Encoding.Default.GetBytes(sContent)) + sContent;
                                                MyDataPacket = Encoding.Default.GetBytes(SendString);
                                                start = false;
                                                break;
                                                #endregion
                                            }
                                            else
                                            {
                                                #region " Received report data "
                                                // Number zero marks the last frame: its answer is
                                                // sent at once and collection ends.
                                                string SendString = "B" + Fetch_ReadFiscalDataCheckSum(Encoding.Default.GetBytes(sContent)) + sContent;
                                                MyDataPacket = Encoding.Default.GetBytes(SendString);
                                                Send(udpClient, MyDataPacket);
                                                finished = true;
                                                break;
                                                #endregion
                                            }
                                            #endregion
                                        }
                                        #endregion
                                    }
                                    while (!finished);

                                    string strString = "";
                                    for (int i = 0; i < list.Count; i++)
                                        strString += list[i];

                                    sObject = strString;
                                    #endregion
                                }
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                string strErrorMessage = "11";
                                // Code "11" counts as success, with sObject left as it was when
                                // the error was raised.
                                if (string.Compare(ex.Message.Trim(), strErrorMessage) == 0) return true;
                                // "RR" comes from the refeed run in Check_Valid and must reach
                                // SDNP_REQUEST unchanged, because that is where the Z report is
                                // printed.
                                if (string.Compare(ex.Message.Trim(), "RR") == 0) throw new Exception("RR");
                                // While SysFun.GbAllTheZ is set, a code containing "15" or "1F"
                                // in the exception's message counts as a plain failure rather
                                // than an error. The stack trace is not searched.
                                if (SysFun.GbAllTheZ && ex.Message.IndexOf("15") >= 0) return false;
                                if (SysFun.GbAllTheZ && ex.Message.IndexOf("1F") >= 0) return false;
                                // Every other message is rethrown unchanged and passes through the
                                // outer catch the same way.
                                throw new Exception(ex.Message);
                            }
                            return true;
                        }
                        #endregion
                    }
                    else
                    {
                        // Invalid replies are retried: attempts 1 to 6 continue and the seventh
                        // returns false. The retry reuses the same FSNNumber, since nothing on
                        // this path advances it.
                        if (count < 7) continue;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // After a sequence mismatch, the counter restarts at 100 and the device is
                    // synced until it answers validly. The command is then retried within the same
                    // seven-attempt budget. On the seventh attempt the method returns false, as
                    // after seven invalid replies.
                    if (ex.Message == "REST")
                    {
                        this.FSNNumber = 100;
                        while (true) if (SDNP_SYNC(ref udpClient)) { Fetch_FSN(); break; }
                        if (count < 7) continue;
                        return false;
                    }
                    else
                        throw new Exception(ex.Message);
                }
                // Reached only after a valid header-only reply; it ends the loop with true.
                break;
                #endregion
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Sums the bytes, keeps the low byte of the total and writes it as three decimal digits.
        /// For "12345678" the sum is 420 = 0x1A4, the low byte 0xA4 = 164, giving "164"; a low byte
        /// of 7 gives "007".
        /// </summary>
        string Fetch_ReadFiscalDataCheckSum(byte[] dataArray)
        {
            int iTotal = 0;
            if (dataArray != null)
                for (int i = 0; i < dataArray.Length; i++)
                    iTotal += dataArray[i];


            string st_DataCheckSum = "0000" + Conversion.Hex(iTotal);
            st_DataCheckSum = st_DataCheckSum.Substring(st_DataCheckSum.Length - 4, 4);
            string st_DataCheckSumRight = st_DataCheckSum.Substring(2, 2);
            int iSum = Convert.ToInt32(st_DataCheckSumRight, 16);
            string LRC = "000" + iSum;
            LRC = LRC.Substring(LRC.Length - 3, 3);
            return LRC;
        }
#endregion

#region " Command packets "

        #region " Command SendCommand() "
        /// <summary>
        /// Maps a command character to its payload; characters with no builder, and any not listed,
        /// give an empty payload, which SDNP_SEND_REQUEST still frames and sends with length zero.
        /// aObject is read only by the builders that take arguments.
        /// </summary>
        private byte[] SendCommand(char cCase, object[] aObject)
        {
            byte[] RequestDataPacket = new byte[0];
            switch (cCase)
            {
                case '/': break; case '%': break; case '&': break; case '*': break;
                case '$': RequestDataPacket = Get_SignEntryCommand(aObject); break;
                // 'H' passes aObject[0], which must be a myHeaderInfo.
                case 'G': break; case 'H': RequestDataPacket = Send_HeaderInfo(aObject[0]); break; 
                case 'T': RequestDataPacket = Get_SetDataTimeCommand(aObject[0]); break;    //Set Date and Time Command 
                case 'X': break; case 'Y': break;
                case 'Z': RequestDataPacket = Get_SummaryStatusInfoCommand(); break;    //Summary Status Info.
                // 'a' and 's' both send the single byte 'a'.
                case 'a':
                case 's': RequestDataPacket = Get_DeviceSerialNumberCommand(); break;  //Device Serial Number
                case 'b': break;
                case 'c': RequestDataPacket = Get_VerifyDevice(aObject); break;
                case 'f': RequestDataPacket = Get_FiscalDToDReportCommand(aObject[0]); break; 
                case 'g': break;
                case 'h': RequestDataPacket = Get_HeaderInfoCommand(); break; 
                case 'm': RequestDataPacket = Get_ReadFiscalDToDReportCommand(aObject[0]); break; 
                case 'n': RequestDataPacket = Get_ReadFiscalZToZReportCommand(aObject[0]); break; 
                case 'o': break;
                case 'p': break;
                case 'q': break;
                case 'r': break;
                case 't': RequestDataPacket = Get_ReadDateTimeCommand(); break;     //Read Date and Time Report 
                case 'u': break;
                case 'v': RequestDataPacket = Get_FMUVersionCommand(); break;       //Firmware Version
                case 'w': break;
                case 'x': RequestDataPacket = Get_XZReportCommand(aObject); break;  //X-report, Z-report
                case 'y': break;
                case 'z': RequestDataPacket = Get_FiscalZToZReportCommand(aObject[0]); break; 
                case '?': RequestDataPacket = Get_ReadDeviceStatusCommand(); break;
                case '@': RequestDataPacket = Get_SignTextBlockCommand(aObject); break;     //Sign text line in a sign block
                case '{': RequestDataPacket = Get_BeginDataSignCommand(aObject); break;
                case '}': RequestDataPacket = Get_EndOfSignBlockCommand(); break;
                case '^': RequestDataPacket = Get_AbortSignBlockCommand(); break; //Abort Sign Block
                case 'F': RequestDataPacket = Get_TestCommand(); break;
                case 'R': RequestDataPacket = Get_ReadClosureDataCommand(aObject); break;
            }
            return RequestDataPacket;
        }
        #endregion

        /// <summary>
        /// Builds "H/" and then six font/text pairs joined by '/', with no '/' after the last text.
        /// An empty font becomes "0"; any other must parse as an int and is written back in number
        /// form, so " 02" becomes "2" and a non-number throws FormatException. A '/' inside a text
        /// becomes char 0x80 so it cannot split fields, and Get_HeaderInfo turns it back; font "1"
        /// with text "A/B" adds "1/A", 0x80, "B/". Every character then goes through
        /// SysFun.Fetch_GreekByte.
        /// </summary>
        byte[] Send_HeaderInfo(object aObject)
        {
            myHeaderInfo myHeaderInfo = (myHeaderInfo)aObject;
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add(0x48);//H
            myCommandDataPacket.Add(0x2F);// (Character '/')
            string sData = "";
            int iFont;
            if (myHeaderInfo.HeaderFont1 == "")
                sData += "0";
            else
            {
                iFont = int.Parse(myHeaderInfo.HeaderFont1);
                sData = sData + iFont.ToString();
            }
            sData = sData + "/";
            sData = sData + myHeaderInfo.HeaderInfo1.Replace('/', (char)0x80) + "/";
            if (myHeaderInfo.HeaderFont2 == "")
                sData += "0";
            else
            {
                iFont = int.Parse(myHeaderInfo.HeaderFont2);
                sData = sData + iFont.ToString();
            }
            sData = sData + "/";
            sData = sData + myHeaderInfo.HeaderInfo2.Replace('/', (char)0x80) + "/";
            if (myHeaderInfo.HeaderFont3 == "")
                sData += "0";
            else
            {
                iFont = int.Parse(myHeaderInfo.HeaderFont3);
                sData = sData + iFont.ToString();
            }
            sData = sData + "/";
            sData = sData + myHeaderInfo.HeaderInfo3.Replace('/', (char)0x80) + "/";
            if (myHeaderInfo.HeaderFont4 == "")
                sData += "0";
            else
            {
                iFont = int.Parse(myHeaderInfo.HeaderFont4);
                sData = sData + iFont.ToString();
            }
            sData = sData + "/";
            sData = sData + myHeaderInfo.HeaderInfo4.Replace('/', (char)0x80) + "/";
            if (myHeaderInfo.HeaderFont5 == "")
                sData += "0";
            else
            {
                iFont = int.Parse(myHeaderInfo.HeaderFont5);
                sData = sData + iFont.ToString();
            }
            sData = sData + "/";
            sData = sData + myHeaderInfo.HeaderInfo5.Replace('/', (char)0x80) + "/";
            if (myHeaderInfo.HeaderFont6 == "")
                sData += "0";
            else
            {
                iFont = int.Parse(myHeaderInfo.HeaderFont6);
                sData = sData + iFont.ToString();
            }
            sData = sData + "/";
            sData = sData + myHeaderInfo.HeaderInfo6.Replace('/', (char)0x80);

            char[] cValue = sData.ToCharArray();
            for (int i = 0; i < cValue.Length; i++)
            {
                myCommandDataPacket.Add(SysFun.Fetch_GreekByte(cValue[i]));
            }
            return myCommandDataPacket.ToArray();
        }
        byte[] Get_HeaderInfoCommand()
        {
            return new byte[] { (byte)'h' };
        }
        byte[] Get_TestCommand()
        {
            return new byte[] { (byte)'F' };
        }
        byte[] Get_FMUVersionCommand()
        {
            return new byte[] { (byte)'v' };
        }
        #region " Set Function Commands"
        byte[] Get_SetDataTimeCommand(object oObject)
        {
            // Sends "T/" plus the value's characters, each cast to a byte, which keeps only the
            // low 8 bits of a char; the text is not checked here.
            string sValue = oObject.ToString();
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add(0x54);//T
            myCommandDataPacket.Add(0x2F);// (Character '/')

            char[] cValue = sValue.ToCharArray();
            for (int i = 0; i < cValue.Length; i++)
            {
                myCommandDataPacket.Add((byte)cValue[i]);
            }
            return myCommandDataPacket.ToArray();
        }
        byte[] Get_FiscalDToDReportCommand(object oObject)
        {
            // The four report builders share this shape and differ only in the first byte: 0x66
            // here, 0x7A, 0x6D and 0x6E below.
            string sValue = oObject.ToString();
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add(0x66);//f
            myCommandDataPacket.Add(0x2F);// (Character '/')

            char[] cValue = sValue.ToCharArray();
            for (int i = 0; i < cValue.Length; i++)
            {
                myCommandDataPacket.Add((byte)cValue[i]);
            }
            return myCommandDataPacket.ToArray();
        }
        byte[] Get_FiscalZToZReportCommand(object oObject)
        {
            string sValue = oObject.ToString();
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add(0x7A);//z
            myCommandDataPacket.Add(0x2F);// (Character '/')

            char[] cValue = sValue.ToCharArray();
            for (int i = 0; i < cValue.Length; i++)
            {
                myCommandDataPacket.Add((byte)cValue[i]);
            }
            return myCommandDataPacket.ToArray();
        }
        byte[] Get_ReadFiscalDToDReportCommand(object oObject)
        {
            string sValue = oObject.ToString();
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add(0x6D);//m
            myCommandDataPacket.Add(0x2F);// (Character '/')

            char[] cValue = sValue.ToCharArray();
            for (int i = 0; i < cValue.Length; i++)
            {
                myCommandDataPacket.Add((byte)cValue[i]);
            }
            return myCommandDataPacket.ToArray();
        }
        byte[] Get_ReadFiscalZToZReportCommand(object oObject)
        {
            string sValue = oObject.ToString();
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add(0x6E);//n
            myCommandDataPacket.Add(0x2F);// (Character '/')

            char[] cValue = sValue.ToCharArray();
            for (int i = 0; i < cValue.Length; i++)
            {
                myCommandDataPacket.Add((byte)cValue[i]);
            }
            return myCommandDataPacket.ToArray();
        }
        #endregion

        #region " Get Function Commands"
        byte[] Get_ReadDateTimeCommand() { return new byte[] { (byte)'t' }; }
        byte[] Get_DeviceSerialNumberCommand() { return new byte[] { (byte)'a' }; }
        byte[] Get_ReadDeviceStatusCommand() { return new byte[] { (byte)'?' }; }
        #endregion

        #region " Common methods for all the sections "
        /// <summary>
        /// Only "0" and "1" are recognised, giving '{', '/', '0' or '{', '/', '1'; any other value
        /// yields null.
        /// </summary>
        byte[] Get_BeginDataSignCommand(object[] aObject)
        {
            byte[] MyCommandDataPacket = null;
            if (aObject[0] == "0")
            {
                MyCommandDataPacket = new byte[] { (byte)'{', 0x2F, 0x30 };
            }
            else if (aObject[0] == "1")
            {
                MyCommandDataPacket = new byte[] { (byte)'{', 0x2F, 0x31 };
            }
            return MyCommandDataPacket;
        }
        /// <summary>
        /// Encodes the line with Encoding.Default and drops each byte SysFun.IsValid rejects
        /// instead of refusing the line; the payload is '@', '/' and the bytes kept.
        /// </summary>
        byte[] Get_SignTextBlockCommand(object[] aObject) //@ then each line text
        {

            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add((byte)'@');
            myCommandDataPacket.Add(0x2F);
            string sA = aObject[0].ToString();
            byte[] mySendData = System.Text.Encoding.Default.GetBytes(sA);
            for (int i = 0; i < mySendData.Length; i++)
            {
                if (!SysFun.IsValid(mySendData[i]))
                    continue;
                myCommandDataPacket.Add(mySendData[i]);
            }
            return myCommandDataPacket.ToArray();
        }
        /// <summary>
        /// Without gbSignHasTotalGst the command is the single byte '}'. With it, "/total/gst"
        /// follows, each amount written with ToString and every '.' turned into ','; a missing
        /// total or GST is sent as "0,00". myTotal 12.5 with no GST gives "}/12,5/0,00" where
        /// ToString writes a dot.
        /// </summary>
        byte[] Get_EndOfSignBlockCommand()
        {
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add((byte)'}');
            if (gbSignHasTotalGst)
            {
                string totalAmounter = "";
                string gstAmounter = "";

                if (gRecRule.HasTotal)
                {
                    totalAmounter = gRecRule.myTotal.ToString().Replace(".", ",");
                }
                else
                {
                    totalAmounter = "0,00";
                }

                if (gRecRule.HasGST)
                {
                    gstAmounter = gRecRule.myGst.ToString().Replace(".", ",");
                }
                else
                {
                    gstAmounter = "0,00";
                }
                myCommandDataPacket.Add(0x2F);
                char[] cValue = totalAmounter.ToCharArray();
                for (int i = 0; i < cValue.Length; i++)
                {
                    myCommandDataPacket.Add((byte)cValue[i]);
                }
                myCommandDataPacket.Add(0x2F);
                cValue = gstAmounter.ToCharArray();
                for (int i = 0; i < cValue.Length; i++)
                {
                    myCommandDataPacket.Add((byte)cValue[i]);
                }
            }
            return myCommandDataPacket.ToArray();
        }
        byte[] Get_AbortSignBlockCommand() { return new byte[] { 0x5E }; }

        /// <summary>
        /// One byte per argument through Convert.ToByte, so arguments may be chars, like those "$"
        /// passes, or ints such as the 0x30 the "Z" flow passes; values outside 0-255 throw
        /// OverflowException.
        /// </summary>
        byte[] Get_SignEntryCommand(object[] aObject) 
        {
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add((byte)'$');
            myCommandDataPacket.Add(0x2F);
            for (int i = 0; i < aObject.Length; i++)
            {
                myCommandDataPacket.Add(Convert.ToByte(aObject[i]));
            }
            return myCommandDataPacket.ToArray();
        }
        byte[] Get_SummaryStatusInfoCommand()
        {
            return new byte[] { 0x5A };
        }
        /// <summary>
        /// Same packing as Get_SignEntryCommand after 'x', '/'; the "X" and "Z" flows pass three
        /// ints.
        /// </summary>
        byte[] Get_XZReportCommand(object[] aObject) 
        {
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add((byte)'x');
            myCommandDataPacket.Add(0x2F);
            for (int i = 0; i < aObject.Length; i++)
            {
                myCommandDataPacket.Add(Convert.ToByte(aObject[i]));
            }
            return myCommandDataPacket.ToArray();
        }
        /// <summary>
        /// Same packing after 'R', '/'; "ZR" passes characters and the "Z" flow passes the int
        /// 0x30.
        /// </summary>
        byte[] Get_ReadClosureDataCommand(object[] aObject) 
        {
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add((byte)'R');
            myCommandDataPacket.Add(0x2F);
            for (int i = 0; i < aObject.Length; i++)
            {
                myCommandDataPacket.Add(Convert.ToByte(aObject[i]));
            }
            return myCommandDataPacket.ToArray();
        }
        byte[] Get_VerifyDevice(object[] aObject)
        {
            // 'c', '/' and then aObject[0]'s characters, each cast to a byte.
            List<byte> myCommandDataPacket = new List<byte>();
            myCommandDataPacket.Add((byte)'c');
            myCommandDataPacket.Add(0x2F);
            string st = aObject[0].ToString();
            char[] cValue = st.ToCharArray();
            for (int i = 0; i < cValue.Length; i++)
            {
                myCommandDataPacket.Add((byte)cValue[i]);
            }
            return myCommandDataPacket.ToArray();
        }
        #endregion
        #endregion

#region " Response Data Packet "
        #region " Get_CommandReturn() "
        /// <summary>
        /// Chooses the parser by the character the request was sent with, so the cCase given to
        /// SDNP_SEND_REQUEST must match the command SendCommand built. Characters with no parser
        /// give null, which becomes the request's result. Most parsers split the reply on '/' and
        /// treat field 0 as the error code.
        /// </summary>
        public object Get_CommandReturn(ref UdpClient udpClient, byte[] ReplyDataPacket, char cCase)
        {
            object oReturn = null;
            switch (cCase)
            {
                case '/': break; case '%': break; case '&': break; case '*': break;
                case '$': oReturn = Get_LastSign(ref udpClient, ReplyDataPacket); break; //LastSign
                case '?': oReturn = Get_FMUStatus(ReplyDataPacket); break; //Read Device Status 
                case 'F': oReturn = Get_Test(ReplyDataPacket); break;
                case 'G': break;
                case 'H': oReturn = Get_HeadInfoStatus(ReplyDataPacket); break;
                case 'T': oReturn = Get_SetRealTimeClock(ReplyDataPacket); break;
                case 'X': break;
                case 'Y': break;
                case 'Z': oReturn = Get_SummaryStatusInfo(ReplyDataPacket); break;
                case 'a': oReturn = Get_DeviceSerialNumber(ref udpClient, ReplyDataPacket); break;
                case 'b': break;
                case 'c': oReturn = Get_VerifyDeviceValue(ref udpClient, ReplyDataPacket); break;
                case 'f': oReturn = Get_HeadInfoStatus(ReplyDataPacket); break; //FiscalDToDReport-->Status Only
                case 'g': break;
                case 'h': oReturn = Get_HeaderInfo(ReplyDataPacket); break; //Header Info
                case 'm': oReturn = Get_HeadInfoStatus(ReplyDataPacket); break; //ReadFiscalDToDReport-->Status Only
                case 'n': oReturn = Get_HeadInfoStatus(ReplyDataPacket); break; //ReadFiscalZToZReport-->Status Only
                case 'o': break;
                case 'p': break;
                case 'q': break;
                case 'r': break;
                case 's': oReturn = Get_FMUStatus(ReplyDataPacket); break;
                case 't': oReturn = Get_RealTimeClock(ReplyDataPacket); break;
                case 'u': break;
                case 'v': oReturn = Get_FMUVersion(ref udpClient, ReplyDataPacket); break;
                case 'w': break;
                case 'x': oReturn = Get_XZReport(ref udpClient, ReplyDataPacket); break;
                case 'y': break;
                case 'z': oReturn = Get_HeadInfoStatus(ReplyDataPacket); break; //FiscalZToZReport-->Status Only
                case '{': oReturn = Get_BeginSignBlockValid(ref udpClient, ReplyDataPacket); break;
                case '|': break;
                case '@': oReturn = Get_SignTextBlockValid(ref udpClient, ReplyDataPacket); break; // Sign text line in a sign block
                case '}': oReturn = Get_EndSignBlock(ref udpClient, ReplyDataPacket); break; // End Sign Block
                case '^': oReturn = Get_AbortSignBlock(ref udpClient, ReplyDataPacket); break;  // Request Abort Sign Block
                case 'R': oReturn = Get_ReadClosureData(ref udpClient, ReplyDataPacket); break;
            }
            return oReturn;
        }
        #endregion

        #region " SIGN Data "
        string Get_VerifyDeviceValue(ref UdpClient udpClient, byte[] receiveData)
        {
            string st_Message = System.Text.Encoding.Default.GetString(receiveData);
            string[] split_string = st_Message.Split('/');
            // SysFun.GetErrorCode gives an empty or null result when field 0 holds no error;
            // otherwise its result is thrown as the message.
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1))
            {
                throw new Exception(st_Message1);
            }
            return split_string[3];
        }

        /// <summary>
        /// Used for the status-only replies 'H', 'f', 'm', 'n' and 'z': throws the code found in
        /// field 0, otherwise true. It does not call Check_Valid, so these replies never start a
        /// refeed.
        /// </summary>
        bool Get_HeadInfoStatus(byte[] receiveData)
        {
            string st_Message = System.Text.Encoding.Default.GetString(receiveData);
            string[] split_string = st_Message.Split('/');
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1))
            {
                throw new Exception(st_Message1);
            }
            return true;
        }
        /// <summary>
        /// Same check as Get_HeadInfoStatus, for the 'F' reply.
        /// </summary>
        bool Get_Test(byte[] receiveData)
        {
            string st_Message = System.Text.Encoding.Default.GetString(receiveData);
            string[] split_string = st_Message.Split('/');
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1))
            {
                throw new Exception(st_Message1);
            }
            return true;
        }
        /// <summary>
        /// Same check again, for the 'T' reply that sets the clock.
        /// </summary>
        bool Get_SetRealTimeClock(byte[] receiveData)
        {
            string st_Message = System.Text.Encoding.Default.GetString(receiveData);
            string[] split_string = st_Message.Split('/');
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1))
            {
                throw new Exception(st_Message1);
            }
            return true;
        }
        /// <summary>
        /// Returns the reply as text with no error or refeed check; used for '?' and 's'.
        /// </summary>
        string Get_FMUStatus(byte[] receiveData)
        {
            string st_Message = System.Text.Encoding.Default.GetString(receiveData);
            return st_Message;
        }
        /// <summary>
        /// Runs Check_Valid first, so a version read can start a refeed, then decodes the bytes
        /// through SysFun.Get_GreekChar and joins fields 3 onward, each prefixed with a backslash.
        /// Fields 3 and 4 equal to A and B give "\A\B"; with only three fields the result is empty.
        /// </summary>
        string Get_FMUVersion(ref UdpClient udpClient, byte[] receiveData)
        {
            string myReceived;
            #region " Receiving data validation "
            try
            {
                myReceived = null;
                Check_Valid(ref udpClient, receiveData, ref myReceived);
            }
            catch (Exception e)
            {
                // Only the message survives the rethrow; callers up to SDNP_REQUEST match on
                // message text alone, so codes such as "RR" still work.
                throw new Exception(e.Message);
            }
            #endregion

            string mystring = "";
            for (int i = 0; i < receiveData.Length; i++) { mystring += SysFun.Get_GreekChar(receiveData[i]).ToString(); }
            string[] split_string = mystring.Split('/');
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1)) { throw new Exception(st_Message1); }

            string sVersion = "";
            for (int i = 3; i < split_string.Length; i++)
                sVersion = sVersion + "\\" + split_string[i];

            return sVersion;
        }
        /// <summary>
        /// The refeed check in Check_Valid is skipped while GbFirstExecute is true. Field 4
        /// switches the total/GST suffix of '}': an empty value or "0" turns it off, and anything
        /// else turns it on. Fewer than five fields throws IndexOutOfRangeException.
        /// </summary>
        string Get_DeviceSerialNumber(ref UdpClient udpClient, byte[] receiveData)
        {
            string myReceived;
            try
            {
                myReceived = null;
            if (this.GbFirstExecute == false)
                Check_Valid(ref udpClient, receiveData, ref myReceived);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

            string mystring = "";
            for (int i = 0; i < receiveData.Length; i++) { mystring += SysFun.Get_GreekChar(receiveData[i]).ToString(); }
            string[] split_string = mystring.Split('/');
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1)) { throw new Exception(st_Message1); }
            if (split_string[4] == "" || split_string[4] == "0") this.gbSignHasTotalGst = false; else this.gbSignHasTotalGst = true;
            // Field 3 is the serial number; Check_Valid's refeed uses it for the backup folder and
            // file names.
            return split_string[3];
        }
        /// <summary>
        /// Expects at least 17 fields: six font/text pairs at 3-14 with 0x80 turned back into '/',
        /// and two counts at 15 and 16 parsed as ints. Fewer fields throw IndexOutOfRangeException
        /// and non-numeric counts FormatException. There is no Check_Valid call, so no refeed from
        /// here.
        /// </summary>
        myHeaderInfo Get_HeaderInfo(byte[] receiveData)
        {
            string mystring = "";
            for (int i = 0; i < receiveData.Length; i++) { mystring += SysFun.Get_GreekChar(receiveData[i]).ToString(); }
            string[] split_string = mystring.Split('/');
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1)) { throw new Exception(st_Message1); }
            return new myHeaderInfo()
            {
                HeaderFont1 = split_string[3],
                HeaderInfo1 = split_string[4].Replace((char)0x80, '/'),
                HeaderFont2 = split_string[5],
                HeaderInfo2 = split_string[6].Replace((char)0x80, '/'),

                HeaderFont3 = split_string[7],
                HeaderInfo3 = split_string[8].Replace((char)0x80, '/'),
                HeaderFont4 = split_string[9],
                HeaderInfo4 = split_string[10].Replace((char)0x80, '/'),

                HeaderFont5 = split_string[11],
                HeaderInfo5 = split_string[12].Replace((char)0x80, '/'),
                HeaderFont6 = split_string[13],
                HeaderInfo6 = split_string[14].Replace((char)0x80, '/'),

                HeaderWrittenCount = int.Parse(split_string[15]),
                HeaderRemainingCount = int.Parse(split_string[16])
            };
        }
        /// <summary>
        /// Fields 3-7 stay strings; the "Z" flow and Check_Valid parse them with int.Parse. No
        /// Check_Valid call, so a summary read cannot start a refeed.
        /// </summary>
        SummaryStatusInfo Get_SummaryStatusInfo(byte[] receiveData)
        {
            string st_Message = System.Text.Encoding.Default.GetString(receiveData);
            string[] split_string = st_Message.Split('/');
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1)) { throw new Exception(st_Message1); }
            return new SummaryStatusInfo()
            {
                LastZClosureNumber = split_string[3],
                TotalProgressiveNumberOfSignatures = split_string[4],
                DailyNumberOfSignatures = split_string[5],
                CurrentSignatureBlockCount = split_string[6],
                RemainingDailySignatures = split_string[7]
            };
        }
        /// <summary>
        /// Joins fields 3 and 4 with nothing between them; Check_Valid reads the first six
        /// characters as day, month and two-digit year.
        /// </summary>
        string Get_RealTimeClock(byte[] receiveData)
        {
            string st_Message = System.Text.Encoding.Default.GetString(receiveData);
            string[] split_string = st_Message.Split('/');
            string st_Message1 = SysFun.GetErrorCode(split_string[0]);
            if (!string.IsNullOrEmpty(st_Message1)) { throw new Exception(st_Message1); }
            return split_string[3] + split_string[4];
        }
        #endregion

        #region " Common methods for all the sections "
        /// <summary>
        /// Returns Check_Valid's result. The parsers built on Check_Valid, for '$', 'a', 'v', 'x',
        /// 'R', '{', '@', '}' and '^', are the ones through which a reply can start a refeed.
        /// </summary>
        bool Get_BeginSignBlockValid(ref UdpClient udpClient, byte[] receiveData)
        {
            try
            {
                string myReceived = null;
                return Check_Valid(ref udpClient, receiveData, ref myReceived);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        bool Get_SignTextBlockValid(ref UdpClient udpClient, byte[] receiveData)
        {
            try
            {
                string myReceived = null;
                return Check_Valid(ref udpClient, receiveData, ref myReceived);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Signature replies carry fields 3-9: sign, daily number, progressive number, date, time,
        /// serial and one more field. An empty Signature is returned only if Check_Valid returns
        /// false, which its shown code never does.
        /// </summary>
        Signature Get_EndSignBlock(ref UdpClient udpClient, byte[] receiveData)
        {
            try
            {
                string myReceived = null;
                if (Check_Valid(ref udpClient, receiveData, ref myReceived))
                {
                    // myReceived is the whole reply text, so field indexes count from the
                    // error-code field.
                    string[] split_string = myReceived.Split('/');
                    string st_Sign = split_string[3];
                    string st_DailySignNumber = split_string[4];
                    string st_ProgressiveNumber = split_string[5];
                    string st_SignDate = split_string[6];
                    string st_SignTime = split_string[7];
                    string st_DeviceSerialNumber = split_string[8];
                    string st_MF = split_string[9];
                    return new Signature(st_Sign, st_DailySignNumber, st_ProgressiveNumber, st_SignDate, st_SignTime,
                       st_DeviceSerialNumber, st_MF, "");
                }
                return new Signature();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Same field layout as Get_EndSignBlock; the '^' calls in SDNP_REQUEST do not read the
        /// result as a Signature.
        /// </summary>
        Signature Get_AbortSignBlock(ref UdpClient udpClient, byte[] receiveData)
        {
            try
            {
                string myReceived = null;
                if (Check_Valid(ref udpClient, receiveData, ref myReceived))
                {
                    string[] split_string = myReceived.Split('/');
                    string st_Sign = split_string[3];
                    string st_DailySignNumber = split_string[4];
                    string st_ProgressiveNumber = split_string[5];
                    string st_SignDate = split_string[6];
                    string st_SignTime = split_string[7];
                    string st_DeviceSerialNumber = split_string[8];
                    string st_MF = split_string[9];
                    return new Signature(st_Sign, st_DailySignNumber, st_ProgressiveNumber, st_SignDate, st_SignTime,
                       st_DeviceSerialNumber, st_MF, "");
                }
                return new Signature();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Same layout again, for the '$' reply.
        /// </summary>
        Signature Get_LastSign(ref UdpClient udpClient, byte[] receiveData)
        {
            try
            {
                string myReceived = null;
                if (Check_Valid(ref udpClient, receiveData, ref myReceived))
                {
                    string[] split_string = myReceived.Split('/');
                    string st_Sign = split_string[3];
                    string st_DailySignNumber = split_string[4];
                    string st_ProgressiveNumber = split_string[5];
                    string st_SignDate = split_string[6];
                    string st_SignTime = split_string[7];
                    string st_DeviceSerialNumber = split_string[8];
                    string st_MF = split_string[9];
                    return new Signature(st_Sign, st_DailySignNumber, st_ProgressiveNumber, st_SignDate, st_SignTime,
                       st_DeviceSerialNumber, st_MF, "");
                }
                return new Signature();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Like Get_BeginSignBlockValid, for the 'x' report reply.
        /// </summary>
        bool Get_XZReport(ref UdpClient udpClient, byte[] receiveData)
        {
            try
            {
                string myReceived = null;
                return Check_Valid(ref udpClient, receiveData, ref myReceived);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Same Signature layout; Check_Valid takes SignDate from the "ZR" result.
        /// </summary>
        Signature Get_ReadClosureData(ref UdpClient udpClient, byte[] receiveData)
        {
            try
            {
                string myReceived = null;
                if (Check_Valid(ref udpClient, receiveData, ref myReceived))
                {
                    string[] split_string = myReceived.Split('/');
                    string st_Sign = split_string[3];
                    string st_DailySignNumber = split_string[4];
                    string st_ProgressiveNumber = split_string[5];
                    string st_SignDate = split_string[6];
                    string st_SignTime = split_string[7];
                    string st_DeviceSerialNumber = split_string[8];
                    string st_MF = split_string[9];
                    return new Signature(st_Sign, st_DailySignNumber, st_ProgressiveNumber, st_SignDate, st_SignTime,
                       st_DeviceSerialNumber, st_MF, "");
                }
                return new Signature();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        //last data processing and error checking
        bool Check_Valid(ref UdpClient udpClient, byte[] receiveData, ref string sNote)
        {
            // Decodes the reply and tests the refeed flag before the error code, so a reply that
            // both has the flag and carries an error starts the refeed rather than raising the
            // error.
            sNote = System.Text.Encoding.Default.GetString(receiveData);
            string[] split_string = sNote.Split('/');
            #region " Re-Z check"
            // Field 1 is read as hex and bit 3 (value 8) is the refeed flag: "09" has it and "07"
            // does not. A non-hex field throws FormatException. Clearing FirstRefeed first keeps
            // the nested requests below, whose replies come back through here, from starting
            // another refeed.
            if ((Convert.ToInt32(split_string[1], 16) & 8) == 8 && this.FirstRefeed == true)
            {
                #region " Fetch Serial Number "
                this.FirstRefeed = false;
                object oReply = null;
                // Each nested request runs a full handshake and advances FSNNumber. A null result
                // from any of them ends the refeed with "Refeed failure", which reaches
                // SDNP_REQUEST as "Unhandled" and leaves FirstRefeed false.
                SDNP_REQUEST(udpClient, "M", ref oReply, true);
                string sSerial;
                if (oReply != null) sSerial = oReply.ToString();
                else { throw new Exception("Refeed failure"); }
                #endregion

                #region " Fetch Refeed Date "
                oReply = null;
                SDNP_REQUEST(udpClient, "ZZ", ref oReply, true);
                SummaryStatusInfo SummaryStatusInfo;
                if (oReply != null) SummaryStatusInfo = (SummaryStatusInfo)oReply;
                else { throw new Exception("Refeed failure"); }
                #endregion

                #region " Refeed the last summary status of records "
                // Zero means no closure yet, so the day comes from the device clock; otherwise it
                // comes from the Signature of that closure, read with "ZR".
                int LZCN = int.Parse(SummaryStatusInfo.LastZClosureNumber);
                Signature mySign;
                if (LZCN == 0)
                {
                    oReply = null;
                    SDNP_REQUEST(udpClient, "DateTime", ref oReply, true);
                    if (oReply != null) mySign = new Signature() { SignDate = oReply.ToString() };
                    else { throw new Exception("Refeed failure"); }
                }
                else
                {
                    oReply = LZCN.ToString();
                    SDNP_REQUEST(udpClient, "ZR", ref oReply, true);
                    if (oReply != null) mySign = (Signature)oReply;
                    else { throw new Exception("Refeed failure"); }
                }
                #endregion

                #region " Refeed path and file retrieval "
                // The receipts to replay belong to the closure after the last one. strZZZZ is that
                // number padded with zeros and cut to its last four digits: 41 gives "0042" and
                // 12345 gives "2346".
                LZCN++;
                string strZZZZ = "0000" + LZCN;
                strZZZZ = strZZZZ.Substring(strZZZZ.Trim().Length - 4, 4);
                // SignDate is read as day (0-1), month (2-3) and two-digit year (4-5), with the
                // century fixed at 20. formatDate feeds DateTime.Parse, which throws
                // FormatException on an impossible date, and defaultPath is the same day as
                // yyyyMMdd.
                string formatDate = "20" + mySign.SignDate.Substring(4, 2) + "-" +
                    mySign.SignDate.Substring(2, 2) + "-" +
                    mySign.SignDate.Substring(0, 2);
                string defaultPath = "20" +
                    mySign.SignDate.Substring(4, 2) +
                    mySign.SignDate.Substring(2, 2) +
                    mySign.SignDate.Substring(0, 2);

                // The next and previous days are searched as well, giving three date folders under
                // SysFun.BackupPosition1.
                DateTime nextDay = DateTime.Parse(formatDate);
                nextDay = nextDay.AddDays(1);
                string nextDate = nextDay.ToString("yyyyMMdd");

                DateTime PrevDay = DateTime.Parse(formatDate);
                PrevDay = PrevDay.AddDays(-1);
                string PrevDate1 = PrevDay.ToString("yyyyMMdd");

                string Path1 = SysFun.BackupPosition1;
                string Path2 = SysFun.BackupPosition1;
                string Path3 = SysFun.BackupPosition1;

                // A trailing backslash on the root is not doubled; either way each path is root,
                // then serial folder, then date folder.
                if (Path1.Substring(Path1.Length - 1, 1) == @"\")
                {
                    Path1 = Path1 + sSerial + @"\" + defaultPath;
                    Path2 = Path2 + sSerial + @"\" + nextDate;
                    Path3 = Path3 + sSerial + @"\" + PrevDate1;
                }
                else
                {
                    Path1 = Path1 + @"\" + sSerial + @"\" + defaultPath;
                    Path2 = Path2 + @"\" + sSerial + @"\" + nextDate;
                    Path3 = Path3 + @"\" + sSerial + @"\" + PrevDate1;
                }

                List<string> AFileList = new List<string>();
                if (Directory.Exists(Path1))
                {
                    // Matching files are <serial>, six date characters, <closure>, four number
                    // characters, then _a.txt, under the backup root, then the serial folder, then
                    // the date folder. The same file found in several folders is re-signed once for
                    // each match.
                    foreach (string file in Directory.GetFiles(Path1, sSerial + "??????" + strZZZZ + "????_a.txt"))
                    {
                        AFileList.Add(file);
                    }
                }
                if (Directory.Exists(Path2))
                {
                    foreach (string file in Directory.GetFiles(Path2, sSerial + "??????" + strZZZZ + "????_a.txt"))
                    {
                        AFileList.Add(file);
                    }
                }
                if (Directory.Exists(Path3))
                {
                    foreach (string file in Directory.GetFiles(Path3, sSerial + "??????" + strZZZZ + "????_a.txt"))
                    {
                        AFileList.Add(file);
                    }
                }

                // Each backup file is read with SysFun.GetEncoding and replayed as a return ("R");
                // a null result skips that file without notice and the loop goes on.
                foreach (string aFile in AFileList)
                {
                    object spOut = System.IO.File.ReadAllText(aFile, SysFun.GetEncoding());
                    SDNP_REQUEST(udpClient, "R", ref spOut, true);
                    if (spOut != null)
                    {
                        // The signature is recorded in the matching _b file: appended after a
                        // blank line if it exists, otherwise written to a new file after a fixed
                        // marker line. The line holds the sign, the daily and progressive numbers
                        // through SysFun.Fetch_FormatString with 4 and 8, the date reordered to
                        // yyMMdd followed by the first four time characters, and the device
                        // serial.
                        string bFile = aFile.Replace("_a.txt", "_b.txt");
                        if (File.Exists(bFile))
                        {
                            mySign = (Signature)spOut;
                            StreamWriter stream = new StreamWriter(bFile, true);

                            stream.WriteLine("\r\n" + mySign.Sign + " " + SysFun.Fetch_FormatString(mySign.DailySignNumber, 4) + " " + SysFun.Fetch_FormatString(mySign.ProgressiveNumber, 8) + " "
                            + mySign.SignDate.Substring(4, 2) + mySign.SignDate.Substring(2, 2) + mySign.SignDate.Substring(0, 2) + mySign.SignTime.Substring(0, 4) + " " + mySign.DeviceSerialNumber);
                            stream.Close(); stream.Dispose();
                        }
                        else
                        {
                            mySign = (Signature)spOut;
                            StreamWriter fs = File.CreateText(bFile);
                            fs.WriteLine("*ΤΟ _b ΑΡΧΕΙΟ ΔΕΝ ΥΠΑΡΧΕΙ*");
                            fs.WriteLine(mySign.Sign + " " + SysFun.Fetch_FormatString(mySign.DailySignNumber, 4) + " " + SysFun.Fetch_FormatString(mySign.ProgressiveNumber, 8) + " " +
                            mySign.SignDate.Substring(4, 2) + mySign.SignDate.Substring(2, 2) + mySign.SignDate.Substring(0, 2) + mySign.SignTime.Substring(0, 4) + " " + mySign.DeviceSerialNumber);
                            fs.Close(); fs.Dispose();
                        }
                    }
                }
                #endregion
                // The refeed ends with "RR" even when no file was found, so the reply that carried
                // the flag is never handed back to its parser.
                throw new Exception("RR");
            }
            #endregion

            // An empty or null code means field 0 holds no error and the reply is accepted.
            string st_Message1 = SysFun.GetErrorCode(split_string[0]); //get the first code, determine whether there error code
            if (!string.IsNullOrEmpty(st_Message1))
            {
                throw new Exception(st_Message1);
            }
            return true;
        }
        /// <summary>
        /// Advances the shared counter by one and returns the new value, which callers ignore. It
        /// follows each accepted exchange, so the next frame carries a number one higher.
        /// </summary>
        int Fetch_FSN()
        {
            return this.FSNNumber = this.FSNNumber + 1;
        }

        #endregion
        #endregion

#region " Check Method for Received Data " 
        /// <summary>
        /// Accepts a reply of 12 to 512 bytes whose payload checksum matches header bytes 8-9,
        /// whose frame id is 0x2D, 0x7A and whose header byte 4 is neither 0x10 nor 0x13; any of
        /// these failing returns false so the caller can retry. Different sequence bytes 2-3 throw
        /// "REST" instead. receiveDataByte gets the payload before the checks and stays untouched
        /// for a 12-byte reply.
        /// </summary>
        bool Check_ReceivedDataValid(byte[] aSend, byte[] aReceive, ref byte[] receiveDataByte) // error checking
        {

            if (aReceive.Length < 12)
            {
                return false;
            }

            if (aReceive.Length > 512)
            {
                return false;
            }

            byte[] HeaderInfoData = new byte[12];
            byte[] DataInfoData = null;

            if (aReceive.Length > 12)
                DataInfoData = new byte[aReceive.Length - 12];

            for (int i = 0; i < 12; i++)
            {
                HeaderInfoData[i] = aReceive[i];// header
            }

            if (aReceive.Length > 12)  // data 
            {
                for (int i = 12; i < aReceive.Length; i++)
                {
                    DataInfoData[i - 12] = aReceive[i];
                }
                receiveDataByte = DataInfoData;
            }

            //Data Check Sum Validation 
            byte[] mybytes = Fetch_DataCheckSum(DataInfoData);
            // For a header-only reply DataInfoData is null and the expected bytes are 0x55, 0xAA,
            // the checksum of nothing. This check runs before the frame id and sequence, so a bad
            // checksum returns false even when the sequence differs.
            if (mybytes[0] != HeaderInfoData[8] || mybytes[1] != HeaderInfoData[9])
            {
                return false;
            }

            //Header frame check
            if (HeaderInfoData[0] != 0x2D || HeaderInfoData[1] != 0x7A) return false;

            //Command / Status mark checker
            if (aSend[2] != aReceive[2] || aSend[3] != aReceive[3])
            {
                throw new Exception("REST");
            }

            // Data Invalid Flag checker
            if (HeaderInfoData[4] == 0x10 || HeaderInfoData[4] == 0x13)     //Invalid Flag bit00010000=0x10; bit00010011=0x13
            { return false; }

            return true;
        }

        #region " Catch the information to the printer "

        byte[] Fetch_FrameID(bool bHostToDevice)
        {
            byte[] mybytes = null;
            // Frames sent carry 0x8F, 0xE1; replies must carry 0x2D, 0x7A, which
            // Check_ReceivedDataValid checks.
            if (bHostToDevice) { mybytes = new byte[] { 0x8f, 0xe1 }; }
            else { mybytes = new byte[] { 0x2d, 0x7a }; }
            return mybytes;
        }
        /// <summary>
        /// Low 16 bits in little-endian order: 100 gives 0x64, 0x00, 300 (0x12C) gives 0x2C, 0x01,
        /// and 65536 gives 0x00, 0x00 because only the last four hex digits are kept.
        /// </summary>
        byte[] Fetch_FrameSequenceNumber(int iNumber)
        {
            string st_Format = "0000" + Conversion.Hex(iNumber);
            st_Format = st_Format.Substring(st_Format.Length - 4, 4);
            string st_FormatL = st_Format.Substring(0, 2);
            string st_FormatR = st_Format.Substring(2, 2);
            byte[] mybytes = new byte[] { (byte)Convert.ToInt32(st_FormatR, 16), (byte)Convert.ToInt32(st_FormatL, 16) };
            return mybytes;
        }

        /// <summary>
        /// Header bytes 4-5 by frame kind: 0 for the query, 1 for the sync, 2 for a request; any
        /// other value yields null.
        /// </summary>
        byte[] Fetch_HostToDeviceCommand(int iStatus)
        {
            byte[] mybytes = null;
            switch (iStatus)
            {
                case 0: mybytes = new byte[] { 0x00, 0x00 }; break;
                case 1: mybytes = new byte[] { 0x11, 0x00 }; break;
                case 2: mybytes = new byte[] { 0x21, 0x00 }; break;
            }
            return mybytes;
        }
        byte[] Fetch_DataLen(byte[] dataArray)
        {
            // A null array counts as zero length; 261 bytes gives 0x05, 0x01, and lengths above
            // 65535 keep only their low 16 bits.
            int iDataLength = dataArray == null ? 0 : dataArray.Length;
            string st_DataLength = "0000" + Conversion.Hex(iDataLength);
            st_DataLength = st_DataLength.Substring(st_DataLength.Length - 4, 4);
            string st_DataLengthLeft = st_DataLength.Substring(0, 2);
            string st_DataLengthRight = st_DataLength.Substring(2, 2);
            byte[] mybytes = new byte[] { (byte)Convert.ToInt32(st_DataLengthRight, 16), (byte)Convert.ToInt32(st_DataLengthLeft, 16) };
            return mybytes;
        }
        /// <summary>
        /// Adds the bytes to 0xAA55 and keeps the low 16 bits, little-endian. One byte 0x61 gives
        /// 0x61 + 0xAA55 = 0xAAB6, sent as 0xB6, 0xAA.
        /// </summary>
        byte[] Fetch_DataCheckSum(byte[] dataArray)
        {
            int iTotal = 0;
            if (dataArray != null)
                for (int i = 0; i < dataArray.Length; i++)
                    iTotal += dataArray[i];
            iTotal += 0xAA55;

            string st_DataCheckSum = "0000" + Conversion.Hex(iTotal);
            st_DataCheckSum = st_DataCheckSum.Substring(st_DataCheckSum.Length - 4, 4);
            string st_DataCheckSumLeft = st_DataCheckSum.Substring(0, 2);
            string st_DataCheckSumRight = st_DataCheckSum.Substring(2, 2);
            byte[] mybytes = new byte[] { (byte)Convert.ToInt32(st_DataCheckSumRight, 16), (byte)Convert.ToInt32(st_DataCheckSumLeft, 16) };
            return mybytes;
        }
        /// <summary>
        /// Layout: bytes 0-1 frame id, 2-3 sequence, 4-5 kind, 6-7 payload length, 8-9 payload
        /// checksum, 10-11 checksum of bytes 0-9 by the same rule. The payload is only measured
        /// here; the caller appends it. A query with FSNNumber 100 gives 8F E1 64 00 00 00 00 00 55
        /// AA; those bytes sum to 723, and 723 + 0xAA55 = 0xAD28 gives 28 AD.
        /// </summary>
        byte[] Fetch_SendHeaderInfo(int iStatus, int iNumber, byte[] dataArray)
        {
            byte[] mybytes = new byte[12];

            byte[] temp = Fetch_FrameID(true);
            mybytes[0] = temp[0]; mybytes[1] = temp[1];
            temp = Fetch_FrameSequenceNumber(iNumber);
            mybytes[2] = temp[0]; mybytes[3] = temp[1];
            temp = Fetch_HostToDeviceCommand(iStatus);
            mybytes[4] = temp[0]; mybytes[5] = temp[1];
            temp = Fetch_DataLen(dataArray);
            mybytes[6] = temp[0]; mybytes[7] = temp[1];
            temp = Fetch_DataCheckSum(dataArray);
            mybytes[8] = temp[0]; mybytes[9] = temp[1];
            // Copying out the first ten bytes keeps the header checksum from covering its own two
            // slots.
            byte[] temp1 = new byte[10];
            for (int i = 0; i < 10; i++)
            {
                temp1[i] = mybytes[i];
            }
            temp = Fetch_DataCheckSum(temp1);
            mybytes[10] = temp[0]; mybytes[11] = temp[1];
            return mybytes;
        }
        #endregion
#endregion
    }
}
