/*
 * Resolves type names during binary deserialization, ignoring the assembly name given: names
 * containing UserInfo are looked up in the UKeyInfo assembly, all others in the
 * RegisterInformationV2 assembly.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using RegisterInformationV2;
using UKeyInfo;

namespace SynoVel
{
    internal class RegisterInformationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            try
            {
                if (typeName.Contains("UserInfo"))
                {
                    return typeof(UKeyInfo.UserInfo).Assembly.GetType(typeName);
                }

                return typeof(RegisterInformationV2.RegisterInformationV2).Assembly.GetType(typeName);
            }
            catch (Exception ex)
            {
                // Any lookup failure is shown in a message box and then rethrown unchanged.
                MessageBox.Show(ex.ToString());
                throw;
            }
        }
    }
}
