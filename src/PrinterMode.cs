namespace GarvaTo
{
    /// <summary>
    /// What the printer runs, as found by the last test
    /// </summary>
    enum PrinterMode
    {
        Unknow,
        Tax,
        BootloaderOverCDC,
        BootloaderOverHID
    }
}
