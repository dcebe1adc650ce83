// Stand-in for Microsoft.Deployment.WindowsInstaller (WiX DTF over msi.dll, the Windows Installer). The products
// installed on this host are <state>/products.json (a JSON array of { ProductCode, UpgradeCode, ProductName,
// ProductVersion, AdvertisedPackageName }); a setup package stands as a JSON object of its Property table
// (property name -> value) in place of the .msi database.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WindowsHost;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class ProductInstallation
    {
        public string ProductCode { get; set; }

        public string UpgradeCode { get; set; }

        public string ProductName { get; set; }

        public string AdvertisedPackageName { get; set; }

        /// <summary>Read from products.json as text, e.g. "6.0.9319.0".</summary>
        [System.Text.Json.Serialization.JsonPropertyName("ProductVersion")]
        public string ProductVersionText { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public Version ProductVersion
        {
            get { return ProductVersionText == null ? null : new Version(ProductVersionText); }
        }

        public static IEnumerable<ProductInstallation> AllProducts
        {
            get { return HostState.ReadJson<List<ProductInstallation>>(HostState.PathOf("products.json")); }
        }

        public static IEnumerable<ProductInstallation> GetRelatedProducts(string upgradeCode)
        {
            return AllProducts.Where(p => string.Equals(p.UpgradeCode, upgradeCode, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Microsoft.Deployment.WindowsInstaller.Linq.Entities
{
    /// <summary>A row of the Property table.</summary>
    public class Property_
    {
        public string Property { get; set; }

        public string Value { get; set; }
    }
}

namespace Microsoft.Deployment.WindowsInstaller.Linq
{
    using Microsoft.Deployment.WindowsInstaller.Linq.Entities;

    /// <summary>The tables of a setup package.</summary>
    public class QDatabase : IDisposable
    {
        /// <exception cref="System.IO.FileNotFoundException">There is no package at the path.</exception>
        public QDatabase(string filePath)
        {
            Properties = JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(filePath))
                .Select(p => new Property_ { Property = p.Key, Value = p.Value }).ToList();
        }

        public IEnumerable<Property_> Properties { get; }

        public void Dispose()
        {
        }
    }
}
