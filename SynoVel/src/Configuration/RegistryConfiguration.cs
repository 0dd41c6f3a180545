/*
 * Mirrors the base configuration's key/value store into the current user's registry, creating the
 * SynoVel subkey under Software when it is absent. Load copies every registry value into the store
 * through Set, and Save writes each key from AllKeys back with its Query value. Both report their
 * outcome through SetLastError, and any exception is turned into Error.Unknown with its message.
 */
using System;
using Microsoft.Win32;

namespace SynoVel.Configuration
{
    /// <summary>
    /// Stores settings as string values under HKCU\Software\SynoVel.
    /// </summary>
    internal class RegistryConfiguration : BaseConfiguration
    {
        public const string RegistryKeyString = "SynoVel";

        public override Error Load(string source = null)
        {
            try
            {
                // OpenRegistryKey returns null when HKCU\Software cannot be opened; the call on
                // key then throws, and the catch reports Error.Unknown.
                using (var key = OpenRegistryKey())
                {
                    var keys = key.GetValueNames();

                    foreach (var name in keys)
                    {
                        var value = key.GetValue(name) as string;

                        // A value of any non-string registry kind makes the as-cast yield null;
                        // Load stops at that entry and returns ConfigNotValid, and values already
                        // applied before it stay set.
                        if (value == null)
                        {
                            return SetLastError(Error.ConfigNotValid,
                                $"注册表中配置项{name}类型不正确，应当为字符型");
                        }
                        Set(name, value);
                    }
                }
            }
            catch (Exception exception)
            {
                return SetLastError(Error.Unknown, exception.Message);
            }

            return SetLastError(Error.Ok);
        }

        public override Error Save(string destination = null)
        {
            try
            {
                using (var key = OpenRegistryKey())
                {
                    var keys = AllKeys();

                    foreach (var name in keys)
                    {
                        // Passing a string to SetValue stores a string value, which is the only
                        // kind Load accepts back.
                        key.SetValue(name, Query(name));
                    }
                }
            }
            catch (Exception exception)
            {
                return SetLastError(Error.Unknown, exception.Message);
            }

            return SetLastError(Error.Ok);
        }

        private RegistryKey OpenRegistryKey()
        {
            var localKey = Registry.CurrentUser;

            using (var l = localKey.OpenSubKey("Software", true))
            {
                if (l == null)
                {
                    return null;
                }

                // Opens the existing subkey for writing or creates it with read-write access to
                // its subtree; the caller owns and disposes the returned key, while the Software
                // key is disposed here.
                return l.OpenSubKey(RegistryKeyString, true) ??
                       l.CreateSubKey(RegistryKeyString, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
        }
    }
}
