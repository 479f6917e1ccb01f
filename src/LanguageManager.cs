using UnityEngine;
using System.Collections;
using System.Collections.Generic;

// The game's texts. Each language is a TextAsset Resources/Languages/<name>.txt, one key=text a line;
// a key the language's file lacks (or a language with no file) uses the English text, and a key with
// no text gives the key itself.
// The first load starts on first use, with the saved language (PlayerPrefs "Language", else the
// system language as PlayIntroSound picks it); UISettings loads another one through LoadLanguage.
public static class LanguageManager
{
	// SystemLanguage names in the order of the language buttons (UISettings) and AudioPhrases.
	public static string[] langNames = { "English", "French", "German", "Italian", "Portuguese", "Spanish", "Russian", "Japanese", "Chinese", "Korean", "Arabic", "Hindi" };
	public static int loadedLang;
	// False while a language is being loaded.
	public static bool allDone;
	private static Dictionary<string, string> texts = new Dictionary<string, string>();

	static LanguageManager()
	{
		int defaultlang = 0;
		string systemlang = Application.systemLanguage.ToString();
		for (int i = 0; i < langNames.Length; i++)
		{if (langNames[i] == systemlang) {defaultlang = i;}}
		Load(PlayerPrefs.GetInt("Language", defaultlang));
	}

	public static string GetText(string key)
	{
		string text;
		if (key != null && texts.TryGetValue(key, out text)) {return text;}
		return key;
	}

	public static IEnumerator LoadLanguage(int lang)
	{
		Load(lang);
		yield break;
	}

	private static void Load(int lang)
	{
		allDone = false;
		if (lang < 0 || lang >= langNames.Length) {lang = 0;}
		string name = langNames[lang];
		Dictionary<string, string> loaded = new Dictionary<string, string>();
		foreach (string file in new[] { "English", name })
		{
			TextAsset asset = Resources.Load<TextAsset>("Languages/" + file);
			if (asset == null) {continue;}
			foreach (string line in asset.text.Split('\n'))
			{
				string l = line.TrimEnd('\r');
				int eq = l.IndexOf('=');
				if (eq > 0) {loaded[l.Substring(0, eq)] = l.Substring(eq + 1);}
			}
		}
		if (loaded.Count == 0) {Debug.LogWarning("LanguageManager: no Resources/Languages/" + name + " or English texts");}
		texts = loaded;
		loadedLang = lang;
		allDone = true;
	}
}
