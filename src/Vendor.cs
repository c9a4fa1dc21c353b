namespace _09SE_CFG
{
    internal sealed class Vendor
    {
        /// <summary>
        /// Vendor name string shown as the product vendor.
        /// </summary>
        internal const string ProductVendor = "Dallatia Industries GmbH";
        internal const string CopyRight = "Copyright © Dallatia Industries GmbH 2011";
    }
}
