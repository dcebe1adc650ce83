/*
 * Reads properties from a Windows Installer package file and looks up installed products through
 * the Windows Installer API. IsMsiInstalled matches the package's UpgradeCode against installed
 * related products. The other helpers read one property from a package or find an installed
 * product by its advertised package name. Property names are matched ignoring case.
 */
using Microsoft.Deployment.WindowsInstaller.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamsSbaConfig.Util
{
    static class MsiHelper
    {
        public const string ProductCode = "ProductCode";
        public const string UpgradeCode = "UpgradeCode";
        public const string ProductVersion = "ProductVersion";
        public const string ProductName = "ProductName";

        /// <summary>
        /// Returns true when any installed product shares the package's UpgradeCode, and uses the
        /// first such product for installedProperties. msiProperties is filled from the package
        /// either way, and installedProperties stays null when the result is false. A package
        /// without ProductVersion makes the Version constructor throw, because GetPropertyValue
        /// returns null.
        /// </summary>
        public static bool IsMsiInstalled(string pathToMsi, out ProductBasicProperties msiProperties, out ProductBasicProperties installedProperties)
        {
            msiProperties = installedProperties = null;

            using (var db = new QDatabase(pathToMsi))
            {

                var props = db.Properties.AsEnumerable();

                var upgradeCode = GetPropertyValue(props, UpgradeCode);

                msiProperties = new ProductBasicProperties()
                {
                    ProductName = GetPropertyValue(props, ProductName),
                    ProductVersion = new Version(GetPropertyValue(props, ProductVersion)),
                };

                // GetRelatedProducts lists installed products registered under the given upgrade
                // code, so an installed product of another version also counts.
                var product = Microsoft.Deployment.WindowsInstaller.ProductInstallation.GetRelatedProducts(upgradeCode).FirstOrDefault();

                if (product != null)
                {
                    installedProperties = new ProductBasicProperties()
                    {
                        ProductName = product.ProductName,
                        ProductVersion = product.ProductVersion,
                    };
                    return true;
                }

                return false;
            }
        }

        public static ProductBasicProperties GetAdvertisedPackageNameProperties(string installSource)
        {
            if (string.IsNullOrEmpty(installSource))
            {
                throw new ArgumentNullException(nameof(installSource));
            }

            // Compares AdvertisedPackageName with ==, which is ordinal and case-sensitive, and
            // throws ArgumentException when nothing matches rather than returning null.
            var product = Microsoft.Deployment.WindowsInstaller.ProductInstallation.AllProducts.FirstOrDefault(p => p.AdvertisedPackageName == installSource);

            if (product == null)
            {
                throw new ArgumentException($"Cannot find product with install source '{installSource}'");
            }

            return new ProductBasicProperties()
                {
                    ProductName = product.ProductName,
                    ProductVersion = product.ProductVersion,
                };
        }

        /// <summary>
        /// Returns the value of the first property whose name matches ignoring case, or null.
        /// </summary>
        static string GetPropertyValue(IEnumerable<Microsoft.Deployment.WindowsInstaller.Linq.Entities.Property_> props, string name)
        {
            var prop = props.FirstOrDefault(p => p.Property.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (prop != null)
            {
                return prop.Value;
            }

            return null;
        }

        public static string GetMsiVersion(string pathToMsi)
        {
            return GetMsiProperty(pathToMsi, ProductVersion);
        }

        public static string GetMsiProperty(string pathToMsi, string propertyName)
        {
            using (var db = new QDatabase(pathToMsi))
            {
                var prop = db.Properties.AsEnumerable().FirstOrDefault(p => p.Property.Equals(propertyName, StringComparison.OrdinalIgnoreCase));

                if (prop == null)
                {
                    return null;
                }

                return prop.Value;
            }
        }
    }
}
