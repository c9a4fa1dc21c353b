namespace _09SE_CFG
{
    using System.Resources;

    /// <summary>
    /// Strongly typed access to the strings in Resource1.resx.
    /// </summary>
    internal class Resource1
    {
        static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("_09SE_CFG.Resource1", typeof(Resource1).Assembly);
                return resourceMan;
            }
        }

        internal static string ConMode0 { get { return ResourceManager.GetString("ConMode0"); } }
        internal static string ConMode1 { get { return ResourceManager.GetString("ConMode1"); } }
        internal static string ConMode2 { get { return ResourceManager.GetString("ConMode2"); } }
        internal static string ConMode3 { get { return ResourceManager.GetString("ConMode3"); } }
        internal static string ConMode4 { get { return ResourceManager.GetString("ConMode4"); } }
        internal static string ConMode5 { get { return ResourceManager.GetString("ConMode5"); } }
        internal static string READERROR { get { return ResourceManager.GetString("READERROR"); } }
        internal static string OK { get { return ResourceManager.GetString("OK"); } }
        internal static string SubnetNotOK { get { return ResourceManager.GetString("SubnetNotOK"); } }
        internal static string IPnotOK { get { return ResourceManager.GetString("IPnotOK"); } }
        internal static string WaitForReset { get { return ResourceManager.GetString("WaitForReset"); } }
        internal static string TIMEOUT { get { return ResourceManager.GetString("TIMEOUT"); } }
        internal static string OK2 { get { return ResourceManager.GetString("OK2"); } }
        internal static string ERROR { get { return ResourceManager.GetString("ERROR"); } }
        internal static string SendRecord0 { get { return ResourceManager.GetString("SendRecord0"); } }
        internal static string SendRecord4 { get { return ResourceManager.GetString("SendRecord4"); } }
        internal static string ReadParams { get { return ResourceManager.GetString("ReadParams"); } }
        internal static string SetIP { get { return ResourceManager.GetString("SetIP"); } }
    }
}
