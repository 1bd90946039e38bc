/*
 * Checks the update check against the fixture's local server. Serve sets the server's answer,
 * Project.Console feeds the dialog choice, and LetWorkFinish or a hand-written frame loop pumps
 * EditorApplication.update. Loading is tested in a child process so the [InitializeOnLoad] static
 * constructor runs afresh. The other tests call the types already loaded here and assert on the
 * printed dialog titles and the "Opening URL" and "Importing package" lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEditor;
using UnityEditor.Purchasing;
using Xunit;

[Collection("Editor")]
public class PackageUpdaterTests
{
    private readonly Project m_Project;

    public PackageUpdaterTests(Project project)
    {
        m_Project = project;
    }

    /// <summary>
    /// Runs the example in its own process, so that the Editor loads the plugin afresh.
    /// </summary>
    private static string Load(string project)
    {
        // The child's current directory is the project folder, so it uses that folder's Library
        // and Assets. It inherits the fixture's UNITY_WWW_HOST and HOME.
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "example.dll") })
        {
            WorkingDirectory = project,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using (Process example = Process.Start(start))
        {
            // Input ends at once, so any dialog takes its default instead of blocking.
            example.StandardInput.Close();
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void LoadingChecksOnceIn24Hours()
    {
        m_Project.Serve(200, "1.15.0");
        string project = Directory.CreateDirectory(Path.Combine(m_Project.Root, "loaded")).FullName;
        int asked = m_Project.Requests.Count;

        // The second load shares the folder, and so the PlayerPrefs file, and must send no further
        // request.
        Assert.Equal("", Load(project));
        Assert.Equal(asked + 1, m_Project.Requests.Count);
        Assert.Equal("", Load(project));
        Assert.Equal(asked + 1, m_Project.Requests.Count);
    }

    // The plugin's version is 1.15.0.
    [Theory]
    [InlineData(200, "1.15.0", "Asset is Up To Date")]
    [InlineData(200, "1.100.0", "Asset Update Available")]
    [InlineData(200, "1.x", "Unable to Check for Update")]
    [InlineData(404, "", "Unable to Check for Update")]
    public void MenuItemChecksForUpdate(int status, string version, string title)
    {
        // On 404 the server sends an empty body, so the version is ignored.
        m_Project.Serve(status, version);
        var output = m_Project.Console("");
        Program.Main(new[] { "Check for Updates" });

        Assert.Contains(title, output.ToString());
    }

    [Fact]
    public void UpdateNowImportsTheDownloadedPackage()
    {
        // The expected download path: publisher, category without its slash, and package name, all
        // from the served JSON.
        string package = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Unity", "Asset Store-5.x", "Some Publisher", "ScriptingIntegration", "Test Package.unitypackage");
        m_Project.Serve(200, "1.0.1");
        // "0" picks the dialog's ok choice.
        var output = m_Project.Console("0\n");
        new PackageUpdater("download", "1.0.0").CheckForUpdate(true);
        // The store's download ends when the package file is where the code waits for it.
        for (int frame = 0; frame < 50 && !output.ToString().Contains("Opening URL: com.unity3d.kharma:download/content/download"); frame++)
        {
            // At most 50 frames (about 5 s). LetWorkFinish would not return while something is
            // still subscribed to update.
            EditorApplication.update();
            Thread.Sleep(100);
        }
        // Creating the file only now ensures the import happens after the download started.
        Directory.CreateDirectory(Path.GetDirectoryName(package));
        File.WriteAllText(package, "");
        Program.LetWorkFinish();

        Assert.Contains("Opening URL: com.unity3d.kharma:download/content/download", output.ToString());
        Assert.Contains("Importing package: " + package, output.ToString());
    }

    [Theory]
    [InlineData("2\n", "Opening URL: com.unity3d.kharma:content/store")]
    [InlineData("1\n", null)]
    public void OpenAssetStoreOpensThePackagePage(string choice, string opened)
    {
        // "2" is the alt choice, expected to open the store page. "1" is cancel, which opens
        // nothing, so SingleOrDefault yields null.
        m_Project.Serve(200, "1.0.1");
        var output = m_Project.Console(choice);
        new PackageUpdater("store", "1.0.0").CheckForUpdate(true);
        Program.LetWorkFinish();

        // SingleOrDefault also fails the test if more than one URL is opened.
        Assert.Equal(opened, output.ToString().Split('\n').SingleOrDefault(line => line.StartsWith("Opening URL")));
    }
}
