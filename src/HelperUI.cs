/*
 * Helpers that set a UI label's text, choose its alignment and activate it; right alignment
 * overrides the default only when Arabic alignment is allowed and the loaded language is named
 * Arabic.
 */
using UnityEngine;
using UnityEngine.UI;

public static class HelperUI{

 public static void TextControl(Text textControl, string text, TextAnchor alignDefault = TextAnchor.MiddleLeft, bool defaultAlignArabic = true) {
	textControl.text = text;
          textControl.alignment =(defaultAlignArabic && LanguageManager.langNames[LanguageManager.loadedLang] == "Arabic")?TextAnchor.MiddleRight:alignDefault;
          textControl.gameObject.SetActive(true);
	}

 public static void ButtonControl(Button buttonControl, string text, TextAnchor alignDefault = TextAnchor.MiddleLeft, bool defaultAlignArabic = true) {
	// Assumes the button's first child carries the Text component.
	Text buttonText = buttonControl.transform.GetChild(0).GetComponent<Text>();
	buttonText.text = text;
         buttonText.alignment = (defaultAlignArabic && LanguageManager.langNames[LanguageManager.loadedLang] == "Arabic")?TextAnchor.MiddleRight:alignDefault;
         buttonText.gameObject.SetActive(true);
	}

}
