/*
 * Fills in missing configuration keys with default values. Each private Ensure call writes a key
 * only when Query returns null, and reports whether it wrote one. The results are OR-ed together
 * so the configuration is saved once, and only when something was added.
 */
namespace SynoVel.Configuration
{
    /// <summary>
    /// 默认设置，用于确保默认key依次存在于配置中
    /// </summary>
    internal static class Defaults
    {
        public static void Ensure(IConfiguration configuration)
        {
            var dirtyFlag = false;
            // The compound |= is used instead of || so that every later Ensure call still runs
            // after an earlier one returns true.
            dirtyFlag |= Ensure(configuration, Tsa.GxTsaDateTimeProvider.ServerAddressConfigKey, "localhost");

            dirtyFlag |= Ensure(configuration, Tsa.GxTsaDateTimeProvider.ServerPortConfigKey, "8080");

            dirtyFlag |= Ensure(configuration, Tsa.GxTsaDateTimeProvider.ValidationPortConfigKey, "443");

            dirtyFlag |= Ensure(configuration, "PdfSigner.BitmapSource", "hnca");

            dirtyFlag |= Ensure(configuration, "PdfSigner.CertificateSource", "ukey");

            dirtyFlag |= Ensure(configuration, "PdfSigner.DateTimeSource", "Local");

            dirtyFlag |= Ensure(configuration, "PdfSigner.TransparentMode", "false");

            dirtyFlag |= Ensure(configuration, "PdfSigner.ShowTransparent", "true");

            // Passing null to Save happens only when at least one key was added, so a
            // configuration that already has every key is never written.
            if (dirtyFlag)
                configuration.Save(null);
        }

        static bool Ensure(IConfiguration configuration, string key, string defaultValue)
        {
            if (configuration.Query(key) != null) return false;
            configuration.Set(key, defaultValue);
            return true;
        }
    }
}
