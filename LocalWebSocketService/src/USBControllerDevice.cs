/*
 * Plain value type pairing two public string fields, Antecedent and Dependent.
 */
namespace LocalWebSocketService
{
    public struct USBControllerDevice
    {
        public string Antecedent;
        public string Dependent;
    }
}
