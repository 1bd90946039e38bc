/*
 * Runs the credentials window's menu item through Program.Main, with typed input fed in and output
 * captured by Project.Console, and reads the generated files back with regular expressions. Undo
 * reverses the slice shuffle and XOR so a test can check that the Google Play key round-trips byte
 * for byte. The "Editor" collection shares one Project fixture, with its current directory and
 * console redirection, with the updater tests, and the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine.Purchasing.Security;
using Xunit;

[Collection("Editor")]
public class ObfuscatorTests
{
    private const string k_Generated = "Assets/Plugins/UnityPurchasing/generated";
    private readonly Project m_Project;

    public ObfuscatorTests(Project project)
    {
        m_Project = project;
    }

    private static byte[] RandomBytes(int length)
    {
        byte[] bytes = new byte[length];
        new Random().NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Takes the slices back to their places in order and XORs every byte with key again.
    /// </summary>
    private static byte[] Undo(byte[] obfuscated, int[] order, int key)
    {
        byte[] data = new byte[obfuscated.Length];
        int position = 0;
        foreach (int slice in order)
        {
            // Slice s covers bytes s*20 to s*20+19, cut at the data's end. For 45 bytes with order
            // {2,0,1}, input bytes 0..4 go back to 40..44, 5..24 to 0..19 and 25..44 to 20..39. An
            // empty last slice adds nothing.
            for (int i = slice * 20; i < Math.Min(slice * 20 + 20, data.Length); i++)
            {
                data[i] = (byte)(obfuscated[position++] ^ key);
            }
        }
        return data;
    }

    [Fact]
    public void MenuItemOpensTheWindowOnce()
    {
        // Empty input makes every read hit the end, so no text is replaced and no button is
        // clicked.
        m_Project.Console("");
        Program.Main(new[] { "Receipt Validation Obfuscator" });
        EditorWindow window = EditorWindow.focusedWindow;
        // Assert.Same passes only if the second run reuses the first window, as GetWindow's
        // per-type dictionary does.
        Program.Main(new[] { "Receipt Validation Obfuscator" });

        Assert.Same(window, EditorWindow.focusedWindow);
        Assert.Equal("ObfuscatorWindow", window.GetType().Name);
        Assert.Equal("IAP Obfuscator", window.titleContent.text);
        Assert.True(window.minSize.x >= 340 && window.minSize.y >= 180);
    }

    [Fact]
    public void ButtonWritesTheThreeCredentialClasses()
    {
        byte[] certificate = RandomBytes(1000);
        File.WriteAllBytes("Assets/Plugins/UnityPurchasing/Editor/AppleIncRootCertificate.cer", certificate);
        byte[] googleKey = RandomBytes(294);
        // The Google Play key typed, the Unity Channel placeholder left, the button clicked.
        var output = m_Project.Console(Convert.ToBase64String(googleKey) + "\n\ny\n");
        Program.Main(new[] { "Receipt Validation Obfuscator" });

        // The empty second line keeps the Unity Channel text, which must be reported invalid,
        // while the typed 294-byte key must not be.
        Assert.Contains("Warning: Invalid UnityChannel Public Key", output.ToString());
        Assert.DoesNotContain("Warning: Invalid Google", output.ToString());
        string[] generated = new[] { "Apple", "GooglePlay", "UnityChannel" }
            .Select(name => File.ReadAllText(Path.Combine(k_Generated, name + "Tangle.cs"))).ToArray();
        // Group 1 is the value assigned to IsPopulated, in the names' order: Apple, GooglePlay,
        // UnityChannel.
        Assert.Equal(new[] { "true", "true", "false" },
            generated.Select(text => Regex.Match(text, @"IsPopulated = (\w+);").Groups[1].Value));
        Assert.Contains("class GooglePlayTangle", generated[1]);

        // Takes the Base64 data, the comma-separated slice order and the key. int.Parse accepts
        // the space after each comma.
        byte[] data = Convert.FromBase64String(Regex.Match(generated[1], "FromBase64String\\(\"(.*)\"\\)").Groups[1].Value);
        int[] order = Regex.Match(generated[1], @"new int\[\] \{ (.*) \}").Groups[1].Value.Split(',').Select(int.Parse).ToArray();
        int key = int.Parse(Regex.Match(generated[1], @"key = (\d+);").Groups[1].Value);
        Assert.Equal(googleKey, Undo(data, order, key));
    }

    [Fact]
    public void NoTemplateWritesNothing()
    {
        // Creating the folder first lets Delete succeed whether or not an earlier test left it.
        Directory.CreateDirectory(k_Generated);
        Directory.Delete(k_Generated, true);
        // finally moves the template back so later tests in the shared fixture still find it.
        File.Move(Project.TemplatePath, "template");
        try
        {
            var output = m_Project.Console("\n\ny\n");
            Program.Main(new[] { "Receipt Validation Obfuscator" });

            Assert.Contains("Error: Could not find template \"IAPGeneratedCredentials.cs.template\"", output.ToString());
            Assert.False(Directory.Exists(k_Generated));
        }
        finally
        {
            File.Move("template", Project.TemplatePath);
        }
    }

    [Fact]
    public void ObfuscateShufflesEverySliceOnceWithAVaryingKey()
    {
        foreach (int length in new[] { 0, 20, 45 })
        {
            byte[] data = RandomBytes(length);
            // One slot per 20 bytes plus one for the rest: 0 bytes gives 1 slot, 20 gives 2 (the
            // last empty), 45 gives 3 (20, 20, 5).
            int[] order = new int[length / 20 + 1];
            int key;
            byte[] obfuscated = Obfuscator.Obfuscate(data, order, out key);

            Assert.Equal(Enumerable.Range(0, order.Length), order.OrderBy(slice => slice));
            // The key is 1 to 255, so every byte changes; only empty data can come back equal.
            Assert.True(length == 0 || !obfuscated.SequenceEqual(data));
            Assert.Equal(data, Undo(obfuscated, order, key));
        }

        var keys = new int[20];
        var orders = new string[20];
        for (int call = 0; call < 20; call++)
        {
            int[] order = new int[3];
            // Three slots allow 6 orders and the key has 255 values, so twenty identical results
            // are very unlikely.
            Obfuscator.Obfuscate(new byte[45], order, out keys[call]);
            orders[call] = string.Join(",", order);
        }
        Assert.True(orders.Distinct().Count() > 1);
        Assert.True(keys.Distinct().Count() > 1);
    }
}
