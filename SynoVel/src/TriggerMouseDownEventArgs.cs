/*
 * Event data carrying the stamp involved in a trigger mouse-down; Stamp can be replaced after
 * construction.
 */
using System;
using System.Runtime.InteropServices;

namespace SynoVel
{
    [ComVisible(true)]
    public class TriggerMouseDownEventArgs : EventArgs
    {
        public IStamp Stamp { get; set; }

        public TriggerMouseDownEventArgs(IStamp stamp)
        {
            Stamp = stamp;
        }
    }
}
