/*
 * Checks the design-time license provider. The six-flag machine fingerprint must repeat and must
 * change when any single flag is cleared. A license request without this machine's key must be
 * refused.
 */
namespace Automation.ProxyServer.Tests
{
    using System;
    using System.ComponentModel;
    using App.Licensing;
    using Xunit;

    public class LicenseTests
    {
        /// <summary>
        /// A context that returns the same given key for any type.
        /// </summary>
        private sealed class SavedKeyContext : LicenseContext
        {
            private readonly string key;

            public SavedKeyContext(string key)
            {
                this.key = key;
            }

            public override string GetSavedLicenseKey(Type type, System.Reflection.Assembly resourceAssembly)
            {
                return this.key;
            }
        }

        [Fact]
        public void FingerprintIsStableAndEverySectionCounts()
        {
            string key = DesignTimeLicenseProvider.ComputeFingerprint(true, true, true, true, true, true);
            Assert.Equal(key, DesignTimeLicenseProvider.ComputeFingerprint(true, true, true, true, true, true));
            for (int off = 0; off < 6; off++)
            {
                // For off = 2 the flags are true, true, false, true, true, true, so each pass
                // clears exactly one flag.
                Assert.NotEqual(key, DesignTimeLicenseProvider.ComputeFingerprint(off != 0, off != 1, off != 2, off != 3, off != 4, off != 5));
            }
        }

        [Fact]
        public void LicenseIsRefusedWithoutTheMachinesKey()
        {
            DesignTimeLicenseProvider provider = new DesignTimeLicenseProvider();
            foreach (LicenseContext context in new[] { new LicenseContext(), new SavedKeyContext("not this machine's key") })
            {
                // With exceptions allowed, a refusal throws; with them off, it returns null. Both
                // the default context and a wrong saved key are tried.
                Assert.Throws<LicenseException>(() => provider.GetLicense(context, typeof(LicenseTests), this, true));
                Assert.Null(provider.GetLicense(context, typeof(LicenseTests), this, false));
            }
        }
    }
}
