/*
 * Resolves types during binary deserialization by assembly. A full-name match on the UserInfo or
 * RegisterInformationV2 assembly looks the type up there; any other assembly name is resolved by
 * type name alone in the executing assembly.
 */
using System.Runtime.Serialization;
using RegisterInformationV2;
using UKeyInfo;

namespace SynoVel
{
    internal class PdfSignatureBind : SerializationBinder
    {
        public override System.Type BindToType(string assemblyName, string typeName)
        {
            if (assemblyName == typeof(UserInfo).Assembly.FullName)
            {
                return typeof (UserInfo).Assembly.GetType(typeName);
            }
            else if (assemblyName == typeof (RegisterInformationV2.RegisterInformationV2).Assembly.FullName)
            {
                return typeof (RegisterInformationV2.RegisterInformationV2).Assembly.GetType(typeName);
            }

            return System.Reflection.Assembly.GetExecutingAssembly().GetType(typeName);
        }
    }
}
