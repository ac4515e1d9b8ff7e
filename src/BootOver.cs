namespace GarvaTo
{
    /// <summary>
    /// The two channels the bootloader talks over
    /// </summary>
    enum BootOver
    {
        CDC,
        HID
    }
}
