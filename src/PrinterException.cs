using System;

namespace GarvaTo
{
    /// <summary>
    /// The printer is not in the state an operation needs
    /// </summary>
    class PrinterException : Exception
    {
        public PrinterException(string message) : base(message)
        {
        }
    }
}
