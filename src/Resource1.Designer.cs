using System.Resources;

namespace RalvaRex
{
    /// <summary>
    /// Strongly typed access to the strings in Resource1.resx.
    /// </summary>
    internal class Resource1
    {
        static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("RalvaRex.Resource1", typeof(Resource1).Assembly));

        internal static string collectionNameUnManagedOSDeployed => ResourceManager.GetString("collectionNameUnManagedOSDeployed");

        internal static string collectionNameUnManagedOSUknown => ResourceManager.GetString("collectionNameUnManagedOSUknown");
    }
}
