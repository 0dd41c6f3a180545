/*
 * Holds a cross-stamp mode and its percentage settings, and ToComObject wraps the same instance in
 * a CrossStampConfigure for COM callers.
 */
using System;
using System.Runtime.InteropServices;

namespace SynoVel
{
    [Serializable]
    [ComVisible(false)]
    public class CrossStampConfig
    {
        public CrossSignMode Mode { get; set; }
        public double XPercent { get; set; }
        public double YPercent { get; set; }
        public double FirstPercent { get; set; }

        public ICrossStampConfigure ToComObject()
        {
            return new CrossStampConfigure { Config = this };
        }
    }
}
