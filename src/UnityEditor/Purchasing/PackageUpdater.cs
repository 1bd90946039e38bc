/*
 * Checks the Asset Store for a newer version of one package and can download and import it.
 * CheckForUpdate starts a web request for the latest-version JSON and registers a job with
 * ContinuationManager, which polls it on each editor update. When the request finishes,
 * UpdateAvailable parses the JSON into PackageInfo and compares Version values. Choosing to update
 * opens the download link and registers a second job, which waits until the .unitypackage appears
 * in the local cache or a timeout passes. m_CheckingForUpdate stays set until OnComplete, which
 * also stores the time that CheckForUpdatePeriodically uses to wait 24 hours.
 */
using UnityEngine;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.Purchasing;
using UnityEditor;

namespace UnityEditor.Purchasing {
    internal class PackageUpdater
    {
        /// <summary>
        /// Field names match the JSON keys so JsonUtility can fill them; keys absent from the
        /// response leave the field null.
        /// </summary>
        private class PackageInfo
        {
            public string id;
            public string name;
            public string category;
            public string publisher;
            public string version;

            public PackageInfo()
            {
                id = null;
                name = null;
                category = null;
                publisher = null;
                version = null;
            }
        }

        private class Version
        {
            public int major;
            public int minor;
            public int patch;

            /// <summary>
            /// Missing parts stay 0, so "1.2" becomes 1.2.0, while a non-numeric part such as "1.x"
            /// throws FormatException. Parts after the third are ignored.
            /// </summary>
            public Version(string version)
            {
                major = 0;
                minor = 0;
                patch = 0;
                if (String.IsNullOrEmpty(version)) return;

                bool fail = false;
                string[] split = version.Split('.');
                if (split.Length > 0) fail |= !int.TryParse(split[0], out major);
                if (split.Length > 1) fail |= !int.TryParse(split[1], out minor);
                if (split.Length > 2) fail |= !int.TryParse(split[2], out patch);

                if (fail)
                {
                    throw new FormatException("Version format is invalid.");
                }
            }

            public override string ToString()
            {
                return string.Format("{0}.{1}.{2}", major, minor, patch);
            }

            /// <summary>
            /// Orders by major, then minor, then patch, and a null value counts as lower: 1.10.0
            /// against 1.9.2 returns 1 because 10 &gt; 9.
            /// </summary>
            public static int Compare(Version v1, Version v2)
            {
                if (v1 == null && v2 == null) return 0;
                else if (v1 == null) return -1;
                else if (v2 == null) return 1;
                else if (v1.major < v2.major) return -1;
                else if (v1.major > v2.major) return 1;
                else if (v1.minor < v2.minor) return -1;
                else if (v1.minor > v2.minor) return 1;
                else if (v1.patch < v2.patch) return -1;
                else if (v1.patch > v2.patch) return 1;
                else return 0;
            }
        }

        /// <summary>
        /// Runs deferred actions from the editor update loop. It subscribes to
        /// EditorApplication.update only while at least one job is pending.
        /// </summary>
        private static class ContinuationManager
        {
            private static readonly List<Job> jobs = new List<Job>();

            private class Job
            {
                public Func<bool> Completed { get; private set; }
                public Action ContinueWith { get; private set; }

                public Job(Func<bool> completed, Action continueWith)
                {
                    Completed = completed;
                    ContinueWith = continueWith;
                }
            }

            public static void Add(Func<bool> completed, Action continueWith)
            {
                if (!jobs.Any())
                {
                    EditorApplication.update += Update;
                }
                jobs.Add(new Job(completed, continueWith));
            }

            private static void Update()
            {
                // Walks the list backwards so RemoveAt doesn't shift jobs not yet visited. A job
                // is removed only after its continuation runs, so the list is never empty when
                // that continuation adds a new job, and Update isn't subscribed twice.
                for (var i = jobs.Count - 1; i >= 0; i--)
                {
                    var job = jobs[i];
                    if (job.Completed())
                    {
                        job.ContinueWith();
                        jobs.RemoveAt(i);
                    }
                }
                if (!jobs.Any())
                {
                    EditorApplication.update -= Update;
                }
            }
        }
        
        /// <summary>
        /// Combined later with the user's application-data or Library folder to locate where Asset
        /// Store downloads are cached.
        /// </summary>
        private static readonly string k_PackagePathUnity5x = string.Format("Unity{0}Asset Store-5.x", Path.DirectorySeparatorChar);
        private static readonly string k_PackagePathUnityLegacy = string.Format("Unity{0}Asset Store", Path.DirectorySeparatorChar);

        private const float k_PeriodicUpdateInHours = 24f;
        private const float k_DownloadTimeoutInSeconds = 120f;
        private const string k_AssetStorePageURL = "com.unity3d.kharma:content/";
        private const string k_AssetStoreDownloadURL = "com.unity3d.kharma:download/content/";
        private const string k_AssetStoreInfoURL = "https://api.assetstore.unity3d.com/package/latest-version/";

        private const string k_PrefsKey_DateLastChecked = "PackageUpdaterLastChecked";
        private const string k_InvalidFileNameChars = ".,;:/";
        private const string k_PackageExtension = ".unitypackage";

        private string m_AssetStoreId;
        private string m_PackageVersion;
        private PackageInfo m_PackageInfo;
        private DateTime m_DownloadTimeout;
        private bool m_CheckingForUpdate;
        private bool m_Error;

        public PackageUpdater(string assetStoreId, string packageVersion)
        {
            m_AssetStoreId = assetStoreId;
            m_PackageVersion = packageVersion;
        }

        public bool isReadyToCheckForUpdate
        {
            get { return !m_CheckingForUpdate && !Application.isPlaying; }
        }

        public void CheckForUpdatePeriodically()
        {
            // Requires an asset id, no check already running and the editor not in play mode.
            if (m_AssetStoreId == null || !isReadyToCheckForUpdate) return;

            // Check if the next periodic update check is due today
            if (PlayerPrefs.HasKey(k_PrefsKey_DateLastChecked + m_AssetStoreId))
            {
                DateTime lastChecked = DateTime.Parse(PlayerPrefs.GetString(k_PrefsKey_DateLastChecked + m_AssetStoreId));
                // The key is per asset id, so each package keeps its own 24-hour interval.
                if ((DateTime.UtcNow - lastChecked).TotalHours < k_PeriodicUpdateInHours) return;
            }

            CheckForUpdate(false);
        }

        public void CheckForUpdate(bool interactive)
        {
            if (m_AssetStoreId == null || !isReadyToCheckForUpdate) return;
            m_CheckingForUpdate = true;
            // Cleared here because UpdateAvailable sets it when parsing fails. That flag lets an
            // interactive check report a parse failure as an error even when the request itself
            // succeeded.
            m_Error = false;

            var www = new WWW(k_AssetStoreInfoURL + m_AssetStoreId);
            ContinuationManager.Add(() => www.isDone, () =>
            {
                if (www.error == null && UpdateAvailable(www.text))
                {
                    switch (DisplayUpdateDialogComplex())
                    {
                        // Returns early without calling OnComplete, so the busy flag stays set
                        // until the download job finishes.
                        case 0: // Update Now
                            www.Dispose();
                            DownloadAndImportAssetPackage(GetAssetPackagePath());
                            return;
                        // Case 1, "Remind Me Later", falls through to the cleanup below and still
                        // records the check time.
                        case 2: // Open Asset Store
                            Application.OpenURL(k_AssetStorePageURL + m_AssetStoreId);
                            break;
                    }
                }
                else if (interactive)
                {
                    // Non-interactive checks stay silent on errors and when already up to date.
                    if (www.error != null || m_Error)
                    {
                        DisplayUpdateErrorDialog();
                    }
                    else DisplayUpToDateDialog();
                }
                www.Dispose();
                OnComplete();
            });
        }

        private void DownloadAndImportAssetPackage(string path)
        {
            // Deleting a stale copy first means the wait below only succeeds for a freshly
            // downloaded file.
            if (File.Exists(path)) File.Delete(path);
            Application.OpenURL(k_AssetStoreDownloadURL + m_AssetStoreId);
            // Give up after some given time
            m_DownloadTimeout = DateTime.UtcNow.AddSeconds(k_DownloadTimeoutInSeconds);
            ContinuationManager.Add(() => File.Exists(path) || DownloadTimeExpired(), () =>
            {
                // After a timeout the file is still missing, so nothing is imported; the true
                // argument makes ImportPackage show the import dialog.
                if (File.Exists(path)) AssetDatabase.ImportPackage(path, true);
                OnComplete();
            });
        }

        /// <summary>
        /// Runs at the end of every path that finishes a check or download, which lets new checks
        /// start again and restarts the periodic interval.
        /// </summary>
        private void OnComplete()
        {
            m_CheckingForUpdate = false;
            PlayerPrefs.SetString(k_PrefsKey_DateLastChecked + m_AssetStoreId, DateTime.UtcNow.ToString());
            PlayerPrefs.Save();
        }

        private int DisplayUpdateDialogComplex()
        {
            return EditorUtility.DisplayDialogComplex("Asset Update Available",
                string.Format("A newer version of {0} is available in the Asset Store.\n\nWould you like to download and update now?", m_PackageInfo.name),
                "Update Now",
                "Remind Me Later",
                "Open Asset Store"
                );
        }

        private bool DisplayUpdateErrorDialog()
        {
            return EditorUtility.DisplayDialog("Unable to Check for Update",
                string.Format("An error occured while checking updates for {0}. Please try again later.",
                    m_PackageInfo == null ? "asset package" : m_PackageInfo.name), "OK");
        }

        private bool DisplayUpToDateDialog()
        {
            return EditorUtility.DisplayDialog("Asset is Up To Date",
                string.Format("This project contains the latest version of {0}.", m_PackageInfo.name), "OK");
        }

        private bool DownloadTimeExpired()
        {
            return DateTime.Compare(DateTime.UtcNow, m_DownloadTimeout) > 0;
        }

        private bool UpdateAvailable(string json)
        {
            try
            {
                m_PackageInfo = JsonUtility.FromJson<PackageInfo>(json);

                // Identical version strings short-circuit to no update without being parsed.
                if (m_PackageVersion != m_PackageInfo.version)
                {
                    Version v1 = new Version(m_PackageVersion);
                    Version v2 = new Version(m_PackageInfo.version);
                    return Version.Compare(v1, v2) < 0;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // Any parse or JSON failure counts as "no update", and the flag lets an
                // interactive check show the error dialog instead.
                m_Error = true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the path where the Asset Store caches the package, for example
        /// ApplicationData/Unity/Asset
        /// Store-5.x/&lt;publisher&gt;/&lt;category&gt;/&lt;name&gt;.unitypackage on Windows, with
        /// the Library folder under the home directory used instead on macOS.
        /// </summary>
        private string GetAssetPackagePath()
        {
            List<string> pathInfo = new List<string>();
            if (Application.platform == RuntimePlatform.OSXEditor)
            {
                pathInfo.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Library");
            }
            else pathInfo.Add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

            if (MajorVersion(Application.unityVersion) >= 5)
            {
                pathInfo.Add(k_PackagePathUnity5x);
            }
            else pathInfo.Add(k_PackagePathUnityLegacy);
            pathInfo.Add(RemoveInvalidChars(m_PackageInfo.publisher));
            pathInfo.Add(RemoveInvalidChars(m_PackageInfo.category));
            pathInfo.Add(RemoveInvalidChars(m_PackageInfo.name) + k_PackageExtension);

            string path = pathInfo[0];
            for (int i = 1; i < pathInfo.Count; i++)
            {
                path = Path.Combine(path, pathInfo[i]);
            }

            return path;
        }

        /// <summary>
        /// Reads only the text before the first dot: "5.6.1f1" gives 5, and a non-numeric prefix
        /// leaves 0, which selects the legacy folder.
        /// </summary>
        private int MajorVersion(string version)
        {
            int major = 0;
            string[] split = version.Split('.');
            int.TryParse(split[0], out major);
            return major;
        }

        /// <summary>
        /// Strips each listed character so a publisher such as "Acme, Inc." becomes the folder name
        /// "Acme Inc".
        /// </summary>
        private string RemoveInvalidChars(string str)
        {
            for (int i = 0; i < k_InvalidFileNameChars.Length; i++)
            {
                str = str.Replace(k_InvalidFileNameChars[i].ToString(), "");
            }
            return str;
        }
    }
}
