/*
 * Holds the eight string fields of a signature command response, set together by the constructor.
 * Its parameter order differs from the field order: sign, then dailySignNumber, then
 * progressiveNumber. Callers must pass values in that order, or the values land in the wrong
 * fields.
 */
using System.Windows.Forms;

namespace lorbelio
{
    // Represents the common info in a signature command response.
    struct Signature
    {
        public string ProgressiveNumber;
        public string DailySignNumber;
        public string SignDate;
        public string SignTime;
        public string Sign;
        public string DeviceSerialNumber;
        public string NextZNumber;
        public string LastZClosureNumber;

        public Signature(string sign, string dailySignNumber, string progressiveNumber, string signDate, string signTime, string deviceSerialNumber, string nextZNumber, string lastZClosureNumber)
        {
            ProgressiveNumber = progressiveNumber;
            DailySignNumber = dailySignNumber;
            SignDate = signDate;
            SignTime = signTime;
            Sign = sign;
            DeviceSerialNumber = deviceSerialNumber;
            NextZNumber = nextZNumber;
            LastZClosureNumber = lastZClosureNumber;
        }
    }
}
