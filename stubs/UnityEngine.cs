// A plain stand-in for the Unity Editor's UnityEngine members that the plugin's scripts call: what
// the Editor would show is printed to standard output, and what a person would type or click is
// read as a line from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class GUIContent
    {
        public string text;
    }

    public class GUIStyle
    {
    }

    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style)
        {
            Console.WriteLine(text);
        }

        public static void Space(float pixels)
        {
        }

        public static GUILayoutOption MinHeight(float minHeight)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption MaxHeight(float maxHeight)
        {
            return new GUILayoutOption();
        }

        /// <summary>
        /// Prints the label and reads a line: "y" clicks the button.
        /// </summary>
        public static bool Button(string text)
        {
            Console.WriteLine("[" + text + "] (y to click)");
            return Console.In.ReadLine() == "y";
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        WindowsEditor,
        LinuxEditor
    }

    public static class Application
    {
        /// <summary>
        /// As in the Editor, the current directory is the project's root and holds its Assets folder.
        /// </summary>
        public static string dataPath
        {
            get { return Path.GetFullPath("Assets"); }
        }

        public static bool isPlaying
        {
            get { return false; }
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXEditor;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsEditor;
                return RuntimePlatform.LinuxEditor;
            }
        }

        public static string unityVersion
        {
            get { return "2019.4.0f1"; }
        }

        public static void OpenURL(string url)
        {
            Console.WriteLine("Opening URL: " + url);
        }
    }

    /// <summary>
    /// Strings kept in a file in the project's Library folder; Save writes them.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly string s_Path = Path.GetFullPath(Path.Combine("Library", "PlayerPrefs.json"));
        private static Dictionary<string, string> s_Prefs;

        private static Dictionary<string, string> Prefs
        {
            get
            {
                if (s_Prefs == null)
                {
                    s_Prefs = File.Exists(s_Path)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(s_Path))
                        : new Dictionary<string, string>();
                }
                return s_Prefs;
            }
        }

        public static bool HasKey(string key)
        {
            return Prefs.ContainsKey(key);
        }

        public static string GetString(string key)
        {
            string value;
            return Prefs.TryGetValue(key, out value) ? value : "";
        }

        public static void SetString(string key, string value)
        {
            Prefs[key] = value;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_Path));
            File.WriteAllText(s_Path, JsonSerializer.Serialize(Prefs));
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, s_Options);
        }
    }

    /// <summary>
    /// An HTTP GET, started at once. UNITY_WWW_HOST, when set (e.g. http://127.0.0.1:8765), replaces
    /// the URL's scheme, host and port, so that the request is served from this machine.
    /// </summary>
    public class WWW : IDisposable
    {
        private static readonly HttpClient s_Client = new HttpClient();
        private readonly Task m_Request;

        public WWW(string url)
        {
            string host = Environment.GetEnvironmentVariable("UNITY_WWW_HOST");
            if (!String.IsNullOrEmpty(host)) url = host.TrimEnd('/') + new Uri(url).PathAndQuery;
            m_Request = Get(url);
        }

        public bool isDone
        {
            get { return m_Request.IsCompleted; }
        }

        public byte[] bytes { get; private set; }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }

        /// <summary>
        /// Null on success, else the failure's message.
        /// </summary>
        public string error { get; private set; }

        /// <summary>
        /// Lets go of the response.
        /// </summary>
        public void Dispose()
        {
            bytes = null;
        }

        private async Task Get(string url)
        {
            try
            {
                using (HttpResponseMessage response = await s_Client.GetAsync(url))
                {
                    bytes = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }
    }
}
