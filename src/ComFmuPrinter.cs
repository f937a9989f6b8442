namespace lorbelio
{
    /// <summary>
    /// FmuPrinter on a serial port: the same frames and request flows, sent and read through
    /// Mycom.
    /// </summary>
    internal class ComFmuPrinter
    {
        public void SDNP_REQUEST(Mycom comDevice, string sCase, ref object oObject, bool bCheck)
        {
            FmuPrinter printer = new FmuPrinter();
            printer.ComPort = comDevice;
            printer.SDNP_REQUEST(null, sCase, ref oObject, bCheck);
        }
    }
}
