// A plain stand-in for the Unity Editor's UnityEditor members that the plugin's scripts call: what
// the Editor would show is printed to standard output, and what a person would type or click is
// read as a line from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MenuItemAttribute : Attribute
    {
        public string menuItem;

        public MenuItemAttribute(string itemName)
        {
            menuItem = itemName;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InitializeOnLoadAttribute : Attribute
    {
    }

    public class EditorWindow
    {
        private static readonly Dictionary<Type, EditorWindow> s_OpenWindows = new Dictionary<Type, EditorWindow>();

        public GUIContent titleContent = new GUIContent();
        public Vector2 minSize;

        /// <summary>
        /// The window that was shown last, which the Editor draws.
        /// </summary>
        public static EditorWindow focusedWindow { get; private set; }

        public static EditorWindow GetWindow(Type t)
        {
            EditorWindow window;
            if (!s_OpenWindows.TryGetValue(t, out window))
            {
                window = (EditorWindow)Activator.CreateInstance(t, true);
                s_OpenWindows[t] = window;
            }
            return window;
        }

        public void Show()
        {
            focusedWindow = this;
        }
    }

    public static class EditorStyles
    {
        public static readonly GUIStyle boldLabel = new GUIStyle();
    }

    public static class EditorGUILayout
    {
        /// <summary>
        /// Prints the text and reads a line that replaces it; an empty line or the end of input keeps it.
        /// </summary>
        public static string TextArea(string text, params GUILayoutOption[] options)
        {
            Console.WriteLine(text);
            string line = Console.In.ReadLine();
            return String.IsNullOrEmpty(line) ? text : line;
        }
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        /// <summary>
        /// Called by the Editor each frame.
        /// </summary>
        public static CallbackFunction update;
    }

    public static class EditorUtility
    {
        public static bool DisplayDialog(string title, string message, string ok)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            return true;
        }

        /// <summary>
        /// Reads the number of the choice; anything else, or the end of input, closes the dialog,
        /// which is 1.
        /// </summary>
        public static int DisplayDialogComplex(string title, string message, string ok, string cancel, string alt)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            Console.WriteLine("0: " + ok);
            Console.WriteLine("1: " + cancel);
            Console.WriteLine("2: " + alt);
            int choice;
            if (int.TryParse(Console.In.ReadLine(), out choice) && choice >= 0 && choice <= 2) return choice;
            return 1;
        }
    }

    public static class AssetDatabase
    {
        /// <summary>
        /// The files under Assets whose name contains the filter, as asset paths, which stand for
        /// their GUIDs here.
        /// </summary>
        public static string[] FindAssets(string filter)
        {
            string root = Path.GetDirectoryName(Application.dataPath);
            return Directory.GetFiles(Application.dataPath, "*", SearchOption.AllDirectories)
                .Where(path => Path.GetFileName(path).Contains(filter))
                .Select(path => Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/'))
                .ToArray();
        }

        public static string GUIDToAssetPath(string guid)
        {
            return guid;
        }

        public static void Refresh()
        {
            Console.WriteLine("Refreshing assets");
        }

        public static void ImportPackage(string packagePath, bool interactive)
        {
            Console.WriteLine("Importing package: " + packagePath);
        }
    }
}
