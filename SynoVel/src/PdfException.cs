/*
 * Exception that keeps an Error code alongside its detail message and optional inner exception,
 * and exposes that code through the Error property.
 */
using System;

namespace SynoVel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class PdfException : Exception
    {
        private readonly Error _error;

        public PdfException(Error error, string detail, Exception exception = null) : base(detail, exception)
        {
            _error = error;
        }

        public Error Error => _error;
    }
}
