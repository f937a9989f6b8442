/*
 * Reads a command, a directory, a device and an optional file from the command line, makes one
 * call on a new lorbelio object, prints what came back and exits with the call's return code.
 */
using System;

// The host's part: calls one public method of lorbelio and prints the return code and ref outputs.
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // With fewer than three arguments nothing is called; the usage text is printed and the
        // exit code is 1.
        if (args.Length < 3)
        {
            Console.WriteLine("usage: example COMMAND DIR DEVICE [FILE]");
            Console.WriteLine("COMMAND: SIGN, Z, X, CTL, REFEED, STATUS, LOSTB, LOSTC, MACHINENO");
            return 1;
        }
        lorbelio.lorbelio fsl = new lorbelio.lorbelio();
        // ToUpper makes the command case-insensitive, so "sign" picks the SIGN case; the directory
        // and device are used as typed.
        string command = args[0].ToUpper(), dir = args[1], device = args[2];
        string file = args.Length > 3 ? args[3] : null;
        string sign = null, aPath = null, bPath = null, machineNo = null;
        int status1 = 0, status2 = 0;
        short rc;
        switch (command)
        {
            case "SIGN": rc = fsl.FSL_SignDocument(dir, device, file, ref sign, ref aPath, ref bPath); break;
            // X passes null for the file, so a fourth argument is ignored here.
            case "X": rc = fsl.FSL_Command(dir, "X", device, null, ref sign, ref aPath, ref bPath); break;
            case "Z": rc = fsl.FSL_IssueZreport(dir, device); break;
            case "CTL": rc = fsl.FSL_PopupControl(dir, device); break;
            case "REFEED": rc = fsl.FSL_Refeed(dir, device); break;
            case "STATUS": rc = fsl.FSL_Status(device, ref status1, ref status2); break;
            case "LOSTB": rc = fsl.FSL_GetLostB(dir, device); break;
            case "LOSTC": rc = fsl.FSL_GetLostC(dir, device); break;
            case "MACHINENO": rc = fsl.FSL_GetMachineNo(device, ref machineNo); break;
            // Any other command goes to FSL_Command as it is.
            default: rc = fsl.FSL_Command(dir, command, device, file, ref sign, ref aPath, ref bPath); break;
        }
        Console.WriteLine("return: " + rc);
        // These locals start as null and are passed only to SIGN, X, MACHINENO and unknown
        // commands, so Z, CTL, REFEED, STATUS, LOSTB and LOSTC print just the return line.
        if (sign != null) Console.WriteLine("sign: " + sign);
        if (aPath != null) Console.WriteLine("A file: " + aPath);
        if (bPath != null) Console.WriteLine("B file: " + bPath);
        if (command == "STATUS") Console.WriteLine("status: " + status1 + " " + status2);
        if (machineNo != null) Console.WriteLine("machine no: " + machineNo);
        // The short return code widens to the int exit code, so a negative code stays negative.
        return rc;
    }
}
