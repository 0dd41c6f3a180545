/*
 * Carries an Error code as event data, so a handler can see which status or failure was raised.
 */
using System;
using System.Runtime.InteropServices;

namespace SynoVel
{
    [ComVisible(true)]
    public class ErrorInfoEventArgs : EventArgs
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public Error Error { get; set; }


        public ErrorInfoEventArgs(Error error)
        {
            Error = error;
        }
    }
}
