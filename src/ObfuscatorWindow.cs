using System;
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;
using UnityEngine.Purchasing.Security;
using System.IO;

internal class ObfuscatorWindow : EditorWindow {
  /// <summary>
  /// The hyphens are outside the base64 alphabet, so an untouched field makes
  /// Convert.FromBase64String throw and that source is written as unpopulated.
  /// </summary>
  private const string PublicKeyPlaceholder = "--Public Key--";
  private System.String m_GooglePlayPublicKey = PublicKeyPlaceholder;
  private System.String m_UnityChannelPublicKey = PublicKeyPlaceholder;
  private System.String m_GeneratedCredentialsTemplateFilename = "IAPGeneratedCredentials.cs.template";
  private System.String m_GeneratedCredentialsTemplateFilenameNoExtension = "IAPGeneratedCredentials.cs";
  private const string m_LabelGenerate = "Obfuscate secrets";
  private const string m_LabelTitle = "IAP Obfuscator";
  private const string m_LabelInvalid = "Unrecognized - Choose Another";
  private const string m_LabelGoogleKey = "Google Play Store Public Key";
  private const string m_LabelUnityChannelKey = "Unity Channel Public Key";


  private const string AppleCertPath = "Assets/Plugins/UnityPurchasing/Editor/AppleIncRootCertificate.cer";
  private const string outputPath = "Assets/Plugins/UnityPurchasing/generated";

  private ObfuscatorWindow() {}

  [MenuItem("Window/Unity IAP/Receipt Validation Obfuscator")]
  private static void Init() {
    // GetWindow returns the open instance if one exists, so choosing the menu item again focuses
    // the same window rather than adding another.
    ObfuscatorWindow window = (ObfuscatorWindow) EditorWindow.GetWindow(typeof (ObfuscatorWindow));
    window.titleContent.text = m_LabelTitle;
    window.minSize = new Vector2(340,180);
    window.Show();
  }

  private void OnGUI() {
    GUILayout.Label(m_LabelGoogleKey, EditorStyles.boldLabel);

    // TextArea returns the edited text on every GUI pass; assigning it back is what keeps the
    // user's input between repaints.
    m_GooglePlayPublicKey = EditorGUILayout.TextArea(m_GooglePlayPublicKey, GUILayout.MinHeight(20), GUILayout.MaxHeight(50));
    GUILayout.Space(10);
    GUILayout.Label(m_LabelUnityChannelKey, EditorStyles.boldLabel);

    m_UnityChannelPublicKey = EditorGUILayout.TextArea(m_UnityChannelPublicKey, GUILayout.MinHeight(20), GUILayout.MaxHeight(50));

    GUILayout.Space(10);

    if (GUILayout.Button(m_LabelGenerate)) {
      try {
        ObfuscateSecrets();
      } catch (Exception e) {
        Debug.Log(e.StackTrace);
      }
    }
  }

  private byte[] LoadCert(String path) {
    byte[] cert = null;
    if (0 != path.Length) {
      WWW appleWWW = new WWW("file:///" + path);
      cert = appleWWW.bytes;
    }
    return cert;
  }

  private void ObfuscateSecrets()
  {
    // Defaults are kept when the certificate can't be read, so the template is still filled: key
    // 0, an empty order and empty data.
    int appleTangleKey = 0;
    int[] appleTangleOrder = new int[0];
    byte[] appleTangleData = new byte[0];
    try {
      byte[] cert = System.IO.File.ReadAllBytes(AppleCertPath);
      // One order slot per 20 bytes plus one: for example, a 1,000-byte certificate gives 51
      // entries and an empty file gives 1.
      appleTangleOrder = new int[cert.Length / 20 + 1];
      appleTangleData = Obfuscator.Obfuscate(cert, appleTangleOrder, out appleTangleKey);
    } catch (Exception ex) {
      Debug.LogWarning("Invalid Apple Root Certificate. Generating incomplete credentials file. " + ex);
    }
    // populated is false only when the catch left the data empty, and the generated class carries
    // that flag as a lowercase literal.
    BuildObfuscatedClass("Apple", appleTangleKey, appleTangleOrder, appleTangleData, appleTangleData.Length != 0);

    int googleTangleKey = 0;
    int[] googleTangleOrder = new int[0];
    byte[] googleTangleData = new byte[0];
    try {
      byte[] googlePlayStorePublicKey = Convert.FromBase64String(m_GooglePlayPublicKey);
      googleTangleOrder = new int[googlePlayStorePublicKey.Length / 20 + 1];
      googleTangleData = Obfuscator.Obfuscate(googlePlayStorePublicKey, googleTangleOrder, out googleTangleKey);
    } catch (Exception ex) {
      Debug.LogWarning("Invalid Google Play Public Key. Generating incomplete credentials file. " + ex);
    }
    BuildObfuscatedClass("GooglePlay", googleTangleKey, googleTangleOrder, googleTangleData, googleTangleData.Length != 0);

    int unityChannelTangleKey = 0;
    int[] unityChannelTangleOrder = new int[0];
    byte[] unityChannelTangleData = new byte[0];
    try {
      byte[] purchasingTokenKey = Convert.FromBase64String(m_UnityChannelPublicKey);
      unityChannelTangleOrder = new int[purchasingTokenKey.Length / 20 + 1];
      unityChannelTangleData = Obfuscator.Obfuscate(purchasingTokenKey, unityChannelTangleOrder, out unityChannelTangleKey);
    } catch (Exception ex) {
      Debug.LogWarning("Invalid UnityChannel Public Key. Generating incomplete credentials file. " + ex);
    }
    BuildObfuscatedClass("UnityChannel", unityChannelTangleKey, unityChannelTangleOrder, unityChannelTangleData, unityChannelTangleData.Length != 0);

    AssetDatabase.Refresh();
  }

  /// <summary>
  /// Fills every placeholder in the template with one source's values and writes the result,
  /// overwriting an earlier file of the same name. For example, order {3,0,1} becomes "3,0,1" and
  /// populated true becomes "true".
  /// </summary>
  private void BuildObfuscatedClass(String classnamePrefix, int key, int[] order, byte[] data, bool populated) {
    // Replace the placeholders
    var replacements = new Dictionary<string, string> {
      {"{NAME}", classnamePrefix},
      {"{KEY}", key + ""},
      {"{ORDER}", String.Join(",", Array.ConvertAll(order, x => x.ToString()))},
      {"{DATA}", Convert.ToBase64String(data)},
      {"{POPULATED}", populated.ToString().ToLowerInvariant()}
    };

    string templateRelativePath;
    string templateText = LoadTemplateText(out templateRelativePath);
    // A null template means no asset was found; the error was already logged, so nothing is
    // written for this prefix.
    if(null != templateText) {
      string instructionText = templateText;
      foreach (var replacement in replacements) {
        instructionText = instructionText.Replace(replacement.Key, replacement.Value);
      }
      Directory.CreateDirectory(outputPath);
      // The prefix names the file, so "GooglePlay" yields GooglePlayTangle.cs in the output
      // folder.
      var instructionFilename = Path.Combine(outputPath, String.Format("{0}Tangle.cs", classnamePrefix));
      File.WriteAllText(instructionFilename, instructionText);
    }
  }

  private string LoadTemplateText(out string templateRelativePath) {
    // FindAssets matches by name, and only the first hit is used when several assets match.
    string[] guids = AssetDatabase.FindAssets(m_GeneratedCredentialsTemplateFilenameNoExtension);
    string guid=null;
    templateRelativePath = null;
    if(guids.Length > 0) {
      guid = guids[0];
    } else {
      Debug.LogError( String.Format("Could not find template \"{0}\"",m_GeneratedCredentialsTemplateFilename));
    }
    string templateText = null;
    if(null != guid) {
      templateRelativePath = AssetDatabase.GUIDToAssetPath( guid);
      // Application.dataPath ends in the Assets folder; its parent joined with the "Assets/..."
      // relative path gives the absolute path that File.ReadAllText needs.
      string templateFullPath = Path.GetDirectoryName(Application.dataPath) + Path.DirectorySeparatorChar + templateRelativePath;
      templateText = File.ReadAllText( templateFullPath);
    }
    return templateText;
  }

}
