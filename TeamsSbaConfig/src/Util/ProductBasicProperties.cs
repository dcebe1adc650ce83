/*
 * Plain holder pairing a product name with its version.
 */
using System;

namespace TeamsSbaConfig.Util
{
    internal class ProductBasicProperties
    {
        public string ProductName { get; set; }
        public Version ProductVersion { get; set; }
    }
}
