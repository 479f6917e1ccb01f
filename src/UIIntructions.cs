/*
 * At Start, builds one instructions string from seven localized paragraphs separated by blank
 * lines, using touch variants of the first two on Android and iPhone, and writes it to the Text
 * once.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIIntructions : MonoBehaviour
{
    public Text textInstructions;
    public GameObject scrollBar;

    private string instructions;
    private bool mobile;

    void Start()
    {
        if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            mobile = true;
        }
        initializeInterface();
    }

    // Mobile builds get the touch variants of the first two paragraphs.
    private void initializeInterface()
    {
        if (mobile)
        {
            instructions = LanguageManager.GetText("Instructions1m") + "\n\n" + LanguageManager.GetText("Instructions2m");
        }
        else
        {
            instructions = LanguageManager.GetText("Instructions1") + "\n\n" + LanguageManager.GetText("Instructions2");
        }

        // Paragraphs 3 to 7 are shared by every platform and appended after the first two.
        instructions = instructions
            + "\n\n" + LanguageManager.GetText("Instructions3")
            + "\n\n" + LanguageManager.GetText("Instructions4")
            + "\n\n" + LanguageManager.GetText("Instructions5")
            + "\n\n" + LanguageManager.GetText("Instructions6")
            + "\n\n" + LanguageManager.GetText("Instructions7");

        // This is the only place the text is set, so it keeps the language loaded at Start.
        textInstructions.text = instructions;
    }
}
