using System;
using System.Reflection;
using System.Windows.Forms;

[assembly: AssemblyCompany(_09SE_CFG.Vendor.ProductVendor)]
[assembly: AssemblyCopyright(_09SE_CFG.Vendor.CopyRight)]

namespace _09SE_CFG
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new devcount());
        }
    }
}
