/*
 * Keeps the most recent error code and detail text for derived classes; both SetLastError
 * overloads overwrite the pair together and return the code, so a caller can write return
 * SetLastError(...) in one step.
 */
using System;
using System.Runtime.InteropServices;

namespace SynoVel
{
    [ComVisible(false)]
    public abstract class EnableError : IEnableError
    {
        public Error LastError { get; protected set; }

        public string LastErrorDetail { get; protected set; }

        protected Error SetLastError(Error error = Error.Ok, string detail = null)
        {
            LastError = error;
            LastErrorDetail = detail;
            return error;
        }

        protected Error SetLastError(Error error, Exception ex)
        {
            LastError = error;
            LastErrorDetail = ex.ToString();
            return error;
        }
    }
}
