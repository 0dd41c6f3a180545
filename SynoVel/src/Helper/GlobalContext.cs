/*
 * Holds one process-wide product key string in a static field with a plain getter and setter.
 */
namespace SynoVel.Helper
{
    internal static class GlobalContext
    {
        private static string _productKey;

        public static string ProductKey
        {
            get { return _productKey; }
            set { _productKey = value; }
        }
    }
}
