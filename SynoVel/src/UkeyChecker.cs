/*
 * Reports whether a Ukey can be opened. It builds one and disposes it at once, returning true, or
 * returns false if either step throws any exception.
 */
using System;
using System.Runtime.InteropServices;
using Gallera.Licence;

namespace SynoVel
{
    [Guid("02DD9A88-72DB-4E70-90CC-BA157AF80E3B")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class UkeyChecker : IUkeyChecker
    {
        public bool IsUkeyAvailable() {
            try {
                using (new Ukey(true)) {
                    return true;
                }
            } catch (Exception) {
                return false;
            }
        }
    }
}
