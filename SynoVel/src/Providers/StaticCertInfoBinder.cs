/*
 * Lets BinaryFormatter create only types found by name in the assembly that defines
 * StaticCertInfo, ignoring the assembly name in the stream. An unknown name is shown in a message
 * box and the SerializationException is rethrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows.Forms;
using KeyRegStaticLibrary;

namespace SynoVel.Providers
{
    [ComVisible(false)]
    internal class StaticCertInfoBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            try
            {
                var type = typeof(StaticCertInfo).Assembly.GetType(typeName);
                if (type == null)
                    throw new SerializationException(string.Format("不支持的类型: {0}, {1}", typeName, assemblyName));
                return type;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                throw;
            }
        }
    }
}
