using UnityEngine;

// The About screen (the "About" scene that UINavigation loads) and the licence state the game reads.
//
// The licence check stays in force. The key algorithm belongs to the maker's licence and is not
// recreated here: generatePassword returns null, which no stored KeyCode (PlayerPrefs strings are
// never null) can equal. So no e-mail/key pair unlocks a run, the licence servers below are never
// asked, and the trial gate (UINavigation, after the 5th shot) keeps sending an unlicensed player
// to "About". Only AppStore.Unlocked / AppStore.Oculus builds set unlocked (PlayIntroSound).
public class UIAbout : MonoBehaviour
{
	// The build is sold through a store's own billing (set by PlayIntroSound.Awake).
	public static bool unibill;
	public static AppStore appStore;
	public static bool unlocked;
	// A pay-per-play coin was already charged for this game.
	public static bool coincharged;
	public static int koins;
	// Subscription expiry date as the subscription server sends it.
	public static string expiration = "";

	// Licence service addresses: subscription, pay-per-play balance, machine registration, pay-per-play charge.
	public static string thesaddress = "https://www.maker.example/licence/subscription.php";
	public static string thepaddress = "https://www.maker.example/licence/payperplay.php";
	public static string themaddress = "https://www.maker.example/licence/machine.php";
	public static string theppaddress = "https://www.maker.example/licence/payperplaycharge.php";

	// The product key for this e-mail and product ("Subscription", "PayPerPlay" or the game's key name).
	// Not recreated (see above): never a key.
	public static string generatePassword(string email, string product)
	{
		return null;
	}
}
