using UnityEditor;

namespace UnityEditor.Purchasing {
    /// <summary>
    /// Starts the periodic update check when the Editor loads, and checks on demand from the menu.
    /// </summary>
    [InitializeOnLoad]
    internal static class PackageUpdaterStart
    {
        private const string k_AssetStoreId = "12345";
        private const string k_PackageVersion = "1.15.0";

        private static readonly PackageUpdater s_PackageUpdater = new PackageUpdater(k_AssetStoreId, k_PackageVersion);

        static PackageUpdaterStart()
        {
            s_PackageUpdater.CheckForUpdatePeriodically();
        }

        [MenuItem("Window/Unity IAP/Check for Updates")]
        private static void CheckForUpdates()
        {
            s_PackageUpdater.CheckForUpdate(true);
        }
    }
}
