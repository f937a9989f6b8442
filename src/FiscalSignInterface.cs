/*
 * Declares the data shapes and the COM-callable contract for a fiscal signing component. The
 * structs hold six header font and text pairs, the last signature, summary signature counters, and
 * a rule record with token, total and GST parts. A numbered error enum and nine dispatch-numbered
 * interface methods complete the contract.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;




namespace lorbelio
{
    /// <summary>
    /// Six numbered slots, each a font string beside its header text, plus counts of headers
    /// written and remaining.
    /// </summary>
    internal struct myHeaderInfo
    {
        public string HeaderFont1;
        public string HeaderInfo1;

        public string HeaderFont2;
        public string HeaderInfo2;

        public string HeaderFont3;
        public string HeaderInfo3;

        public string HeaderFont4;
        public string HeaderInfo4;

        public string HeaderFont5;
        public string HeaderInfo5;

        public string HeaderFont6;
        public string HeaderInfo6;

        public int HeaderWrittenCount;
        public int HeaderRemainingCount;
    }

    /// <summary>
    /// Numbers, date and time are all kept as strings.
    /// </summary>
    internal struct LastSignature
    {
        public string TotalProgressiveNumber;
        public string DailyNumber;
        public string IssuingDate;
        public string IssuingTime;
        public string LastSign;
    }
    internal struct SummaryStatusInfo
    {
        public string LastZClosureNumber;
        public string TotalProgressiveNumberOfSignatures;
        public string DailyNumberOfSignatures;
        public string CurrentSignatureBlockCount;
        public string RemainingDailySignatures;
    }
    /// <summary>
    /// The Has flags mark which of the token, total and GST parts are present, and each length
    /// field pairs with its token. Because this is a struct holding a list and two dictionaries, a
    /// copy shares those collections with the original.
    /// </summary>
    internal struct RecRule
    {
        public bool HasToken;
        public bool HasTotal;
        public bool HasGST;
        public System.Collections.Generic.List<string> myList;
        public string myTotalToken;
        public string myGstToken;
        public int myTotalLength;
        public int myGstLength;
        public decimal myTotal;
        public decimal myGst;
        public Dictionary<string, string> fmuDic;
        public Dictionary<string, string> invoicePrinterDic;
    }
    /// <summary>
    /// Each member has an explicit number from 0 to 10, so reordering the members leaves their
    /// values unchanged.
    /// </summary>
    internal enum ErrorInfo
    {
        ERR_SUCCESS = 0,
        ERR_BADARGUMENT = 1,
        ERR_FILEIO_ERROR = 2,
        ERR_COMMUNICATION_ERROR = 3,
        ERR_UNRECOVERABLE_ERROR = 4,
        ERR_UNEXPECTED_ERROR = 5,
        ERR_INVALIDDEVICEID = 6,
        ERR_INVALIDBASEDIR = 7,
        ERR_DEVFILELOAD_ERR = 8,
        ERR_NOTSELECTED = 9,
        ERR_INVALIDINPUTFILE = 10
    }
    /// <summary>
    /// The fixed GUID and the DispId numbers identify the interface and its members to late-bound
    /// COM callers. Changing either breaks clients bound to the old values.
    /// </summary>
    [GuidAttribute("7EF8DE4E-14E4-4131-BB5D-EFB636555A54")]
    public interface FiscalSignInterface
    {
        /// <summary>
        /// sSign and both file paths are passed by ref, so the method can hand values back through
        /// them.
        /// </summary>
        [DispId(0x1)]
        short FSL_Command(string sABCDirectory, string sCommand, string sDevice, string sNote, ref string sSign, ref string sAFilePath, ref string sBFilePath);
        [DispId(2)]
        short FSL_SignDocument(string sABCDirectory, string sDevice, string sSignFile, ref string sSign, ref string sAFilePath, ref string sBFilePath);
        [DispId(3)]
        short FSL_IssueZreport(string sABCDirectory, string sDevice);
        [DispId(4)]
        short FSL_PopupControl(string sABCDirectory, string sDevice);
        [DispId(5)]
        short FSL_Refeed(string sABCDirectory, string sDevice);
        /// <summary>
        /// Unlike the other members, this one and FSL_GetMachineNo take no directory argument and
        /// return their data through ref parameters.
        /// </summary>
        [DispId(6)]
        short FSL_Status(string sDevice, ref int iStatus1, ref int iStatus2);
        [DispId(7)]
        short FSL_GetLostB(string sABCDirectory, string sDevice);
        [DispId(8)]
        short FSL_GetLostC(string sABCDirectory, string sDevice);
        [DispId(9)]
        short FSL_GetMachineNo(string sDevice, ref string sMachineNo);
    }
}
