// Where this build is sold; PlayIntroSound.appStore picks the licence path (see PlayIntroSound.Awake/InitializeGame).
public enum AppStore
{
	Website,
	Oculus,
	Steam,
	Unlocked,
	MacAppStore,
	iOSAppStore,
	Amazon,
	WindowsStore
}
