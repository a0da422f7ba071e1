/*
 * Creates a licensed component and prints its license key, exiting with 0 when the license is
 * granted, or printing the exception message and exiting with 1 when it is refused.
 */
using Licensing;
using System;
using System.ComponentModel;

namespace Example
{
    [LicenseProvider(typeof(KeyedLicenseProvider))]
    internal class LicensedComponent : Component
    {
        internal License License;

        public LicensedComponent()
        {
            // Refusal throws LicenseException, so the constructor fails before License is
            // assigned.
            License = LicenseManager.Validate(typeof(LicensedComponent), this);
        }
    }

    internal static class Program
    {
        private static int Main()
        {
            try
            {
                LicensedComponent component = new LicensedComponent();
                Console.WriteLine("Licensed: " + component.License.LicenseKey);
                return 0;
            }
            catch (LicenseException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
