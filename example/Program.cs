// Does the Unity Editor's part for the plugin's editor scripts, in a Unity project's root folder:
// loads them as the Editor does, runs the menu items named on the command line (the item whose path
// ends with the words given) and draws the window shown once.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEditor;

public static class Program
{
    private const BindingFlags k_AnyMember = BindingFlags.Public | BindingFlags.NonPublic;

    public static void Main(string[] args)
    {
        Type[] pluginTypes = Assembly.Load("src").GetTypes();
        foreach (Type type in pluginTypes.Where(t => t.IsDefined(typeof(InitializeOnLoadAttribute), false)))
        {
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
        LetWorkFinish();

        foreach (string words in args)
        {
            pluginTypes.SelectMany(t => t.GetMethods(k_AnyMember | BindingFlags.Static))
                .First(m => m.GetCustomAttribute<MenuItemAttribute>()?.menuItem.EndsWith(words) == true)
                .Invoke(null, null);
        }
        EditorWindow window = EditorWindow.focusedWindow;
        if (window != null)
        {
            window.GetType().GetMethod("OnGUI", k_AnyMember | BindingFlags.Instance).Invoke(window, null);
        }
        LetWorkFinish();
    }

    /// <summary>
    /// Calls the Editor's update every 100 ms until nothing is subscribed to it.
    /// </summary>
    public static void LetWorkFinish()
    {
        while (EditorApplication.update != null)
        {
            EditorApplication.update();
            Thread.Sleep(100);
        }
    }
}
