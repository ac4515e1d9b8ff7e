namespace GarvaTo
{
    /// <summary>
    /// The two images that the printer jumps between
    /// </summary>
    enum BootTarget
    {
        App,
        Bootloader
    }
}
