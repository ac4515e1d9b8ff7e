/*
 * Holds one printer's name, serial number, version codes, boot target, boot channel and
 * default-model flag; only the constructor sets these values, and it also builds the combined
 * Subversion string from four of its arguments.
 */
using System;

namespace GarvaTo
{
    /// <summary>
    /// Class of printer characterization
    /// </summary>
    class Target
    {   
        public Target(string name, string serial, string version, string pcbCode, string mcuCode, string countryCode, BootTarget bootTarget, BootOver bootOver, bool isDefaultModel)
        {
            Name = name;
            Serial = serial;
            Version = version;
            PcbCode = pcbCode;
            McuCode = mcuCode;
            CountryCode = countryCode;

            // The four codes are joined in this order with no separator, so version "1", pcbCode
            // "A", mcuCode "B" and countryCode "C" give "1ABC"; a null code adds nothing.
            Subversion = version + pcbCode + mcuCode + countryCode;

            BootTarget = bootTarget;
            BootOver = bootOver;
            IsDefaultModel = isDefaultModel;
        }

        public string Name { get; private set;  }
        public string Serial { get; private set; }
        public string Version { get; private set; }
        public string Subversion { get; private set; }
        public string PcbCode { get; private set; }
        public string McuCode { get; private set; }
        public string CountryCode { get; private set; }
        public BootTarget BootTarget { get; private set; }
        public BootOver BootOver { get; private set; }
        public bool IsDefaultModel { get; private set; }
    }
}
