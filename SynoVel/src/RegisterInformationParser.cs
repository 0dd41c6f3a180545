/*
 * Deserializes registration bytes with RegisterInformationBinder and returns the result as
 * UserInfo. A RegisterInformationV2 result must first list the global product key, when one is
 * set.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UKeyInfo;
using RegisterInformationV2;
using SynoVel.Helper;

namespace SynoVel
{
    internal static class RegisterInformationParser
    {
        public static UserInfo Parse(byte[] bytes)
        {
            var formatter = new BinaryFormatter {Binder = new RegisterInformationBinder()};
            using (var ms = new MemoryStream(bytes))
            {
                var o = formatter.Deserialize(ms);

                var registerInformationV2 = o as RegisterInformationV2.RegisterInformationV2;
                if (registerInformationV2 != null)
                {
                    // With no product key set the check is skipped; otherwise a null or
                    // non-matching RegisteredProducts list throws.
                    if (GlobalContext.ProductKey != null)
                    {
                        if (registerInformationV2.RegisteredProducts == null ||
                            !registerInformationV2.RegisteredProducts.Contains(GlobalContext.ProductKey))
                        {
                            throw new Exception(string.Format("UKEY未注册为能够使用该产品（ProductKey: {0}）", GlobalContext.ProductKey));
                        }
                    }
                    return registerInformationV2;
                }

                // Any other result must be a UserInfo; a different type fails the cast with
                // InvalidCastException.
                return (UserInfo)o;
            }
        }
    }
}
