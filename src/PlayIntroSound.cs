/*
 * Runs the startup scene: plays the intro sound, loads saved settings into the static UISettings
 * and Analytiks fields, decides whether the game is unlocked, and then opens the saved game scene.
 * Awake and Start choose the store-dependent flags, and the InitializeGame coroutine does the
 * settings load, the key checks against the server and the version lookup. When it finishes it
 * sets allchecks, which Update waits for before loading a scene. Update also loads the scene after
 * 15 seconds whatever the state of the checks. Status messages and the download button are written
 * into fields and drawn each frame by UpdateInterface.
 */
using UnityEngine;
using System.Collections;
using System;
using UnityEngine.SceneManagement;
using Mirror;
using UnityEngine.Networking;

public class PlayIntroSound : MonoBehaviour
{

	[Header("Controls interface")]
	public UnityEngine.UI.Text textMessage;
	public GameObject buttonDownload;

	[Header("Parameters")]
	public AppStore appStore;
	/// <summary>
	/// Text of the status line; UpdateInterface shows it whenever it is not empty.
	/// </summary>
	private string messageString="";
	public static string theemail="";
	public static string thecode="";
	public static string gameversion = "10.0.0.0";
	public static string publishedversion;
	public static bool isMobile=false;
	public static string gameNameKEY="Billiards";
	public static string gameNameURL="Billiards";
	public static string gameNameZIP="Billiards";
	public static string mayorversion;
	public static string publmayorversion;
	/// <summary>
	/// Set true only when InitializeGame has finished or returned early; until then Update's normal
	/// scene load is held back.
	/// </summary>
	public static bool allchecks;
	/// <summary>
	/// Result of the last server request: "Error", the raw response, or the device id taken from
	/// the parsed response.
	/// </summary>
	private string theresult;
	/// <summary>
	/// One-shot flag that makes UpdateInterface decide about the download button once, after the
	/// version lookup.
	/// </summary>
	private bool checkDownload;
	public IAPCheckout iapCheckout;
	


		void Awake()
		{
				// unibill is true for every store except the four listed, so only those four skip
				// it.
				if (appStore != AppStore.Website && appStore != AppStore.Oculus && appStore != AppStore.Steam && appStore != AppStore.Unlocked)
				{UIAbout.unibill=true;}
				else
				{UIAbout.unibill=false;}
				UIAbout.appStore = appStore;
		}

		void Start () 
		{
				if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
				{isMobile=true;}

				gameversion = "10.0.0.0";
				mayorversion = "25";
				allchecks = false;
				// The coroutine runs up to its first yield before InitInterface hides the message
				// and button.
				StartCoroutine(InitializeGame());
				InitInterface();
				// In-app checkout is enabled only for these four stores.
				if (appStore == AppStore.MacAppStore || appStore == AppStore.iOSAppStore || appStore == AppStore.Amazon || appStore == AppStore.WindowsStore)
					{iapCheckout.enabled=true;}
		}
	
		IEnumerator InitializeGame()
		{	
				if (!GetComponent<AudioSource>().isPlaying)
				{GetComponent<AudioSource>().Play();}
				publishedversion=gameversion;
				publmayorversion=mayorversion;
				UIAbout.coincharged = false;
				theemail="";
				thecode="";

				UISettings.volumeFX = PlayerPrefs.GetFloat("VolumeFX", 1f);
				UISettings.volumeBG = PlayerPrefs.GetFloat("VolumeBG", 0.5f);
				UISettings.volumeNT = PlayerPrefs.GetFloat("VolumeNT", 1f);
				UISettings.selectionGame = PlayerPrefs.GetInt("Game", 0);
				UISettings.selectionMode = PlayerPrefs.GetInt("Mode", 0);
				// A saved mode of 2 is never restored; the game starts in mode 1 instead.
				if (UISettings.selectionMode==2)
				{UISettings.selectionMode=1;}
				UISettings.selectTable = PlayerPrefs.GetInt("Table", 0);
				UISettings.selectColor = PlayerPrefs.GetInt("Color", 0);
				UISettings.player1 = PlayerPrefs.GetString("Player1", LanguageManager.GetText("Player 1"));
				UISettings.player2 = PlayerPrefs.GetString("Player2", LanguageManager.GetText("Player 2"));
				UISettings.shootline = PlayerPrefs.GetFloat("ShootLine", 0.5f);
				// One-time migration guarded by OneNameMerged. A saved Username replaces Player 1
				// only if Player 1 still holds its default name and the username is not empty and
				// does not start with "Trial".
				if (PlayerPrefs.GetInt("OneNameMerged", 0)==0)
				{
						string username = PlayerPrefs.GetString("Username", "").Trim();
						if ((UISettings.player1=="Player 1" || UISettings.player1==LanguageManager.GetText("Player 1")) && username!="" && !username.StartsWith("Trial"))
								{
									UISettings.player1=username;
									PlayerPrefs.SetString("Player1", UISettings.player1);
								}
						PlayerPrefs.SetInt("OneNameMerged", 1);
						PlayerPrefs.Save();
				}
				UISettings.reflective = (PlayerPrefs.GetInt("Reflections", 1) == 1);
				UISettings.effects = (PlayerPrefs.GetInt("Effects", 1) == 1);
				UISettings.computer = (PlayerPrefs.GetInt("ComputerPlayer", 1) == 1);
				UISettings.trajectories = (PlayerPrefs.GetInt("Trajectories", 1) == 1);
				UISettings.customColor.r = PlayerPrefs.GetFloat("CustomColorR", 0.5f);
				UISettings.customColor.g = PlayerPrefs.GetFloat("CustomColorG", 0.5f);
				UISettings.customColor.b = PlayerPrefs.GetFloat("CustomColorB", 0.5f);
				UISettings.customColor.a = 1f;

				// The run counter is incremented and stored on every launch.
				Analytiks.runs=PlayerPrefs.GetInt("Runs", 0);
				Analytiks.runs=Analytiks.runs+1;
				PlayerPrefs.SetInt("Runs", Analytiks.runs);
				Analytiks.totalsessions = PlayerPrefs.GetInt("TotalSessions", 0);

				int defaultlang=0; 
				string systemlang = Application.systemLanguage.ToString();
				// Picks the index whose name equals the system language name and uses it when no
				// language is saved; with no match the default stays 0.
				for (int i=0; i<LanguageManager.langNames.Length; i++)
				{if (LanguageManager.langNames[i]==systemlang) {defaultlang=i;}}
				UISettings.defaultLanguage = PlayerPrefs.GetInt("Language", defaultlang);
				string lngver="Arabic,1\nChinese,1\nEnglish,1\nFrench,1\nGerman,1\nHindi,1\nItalian,1\nJapanese,1\nKorean,1\nPortuguese,1\nRussian,1\nSpanish,1";
				UISettings.langsVersions = PlayerPrefs.GetString("LangVersions", lngver);
				// A stored list shorter than 50 characters is replaced by the built-in list.
				if (UISettings.langsVersions.Length<50)
				{UISettings.langsVersions=lngver;}
				if (UISettings.langsVersions==null)
				{UISettings.langsVersions=lngver;}
				// Unlocked and Oculus builds are unlocked with no key check. They set allchecks so
				// Update can proceed, and they return before the version lookup, so checkDownload
				// stays false.
				if (appStore==AppStore.Unlocked) 
				{
						UIAbout.unlocked=true;			
						allchecks=true;
						yield break;
				}
				
				if (appStore==AppStore.Oculus) 
				{
						UIAbout.unlocked=true;			
						allchecks=true;
						yield break;
				}
			
				theemail=PlayerPrefs.GetString("Email", "");
				thecode = PlayerPrefs.GetString("KeyCode", "");
			
				
				// The delay scales with Time.timeScale, e.g. 1 second at a timeScale of 1.
				yield return new WaitForSeconds (1f*Time.timeScale);
				// Key checks run only for a saved email longer than 6 characters; otherwise the
				// lock state is left as it is.
				if (theemail.Length>6)
				{
						// The saved code is matched against generated codes in a fixed order:
						// "Subscription" first, then "PayPerPlay", then the game key, and the
						// first match picks the server check.
						string franchiseKeyCode = UIAbout.generatePassword(theemail, "Subscription");
					
						string subscriptionAssign="";
						string subscriptionState="";
						string[] aMacaddress;
						// On mobile, and when the two characters read from the OS string at index
						// 9 (8 on Windows) form a number above 11, the address list is a single
						// null slot, so only a match on deviceUniqueIdentifier can succeed.
						if (isMobile) 
						{aMacaddress = new string[1];}
						else
						{
						int py=9; 
						if(Application.platform == RuntimePlatform.WindowsPlayer)
						{py=8;}
						if (Int32.Parse(SystemInfo.operatingSystem.Substring(py,2))>11)
						{aMacaddress = new string[1];}
						else
						{aMacaddress = MacFinder.GetMacAddress();}
						}

						if (franchiseKeyCode==thecode)
						{
								WWWForm form = new WWWForm();
								form.AddField("id", "null");
								form.AddField("Key", thecode);
								var w = UnityWebRequest.Post(UIAbout.thesaddress, form);   
								yield return w.SendWebRequest();
								if (w.result == UnityWebRequest.Result.ConnectionError || w.result == UnityWebRequest.Result.ProtocolError) 
										{
												theresult="Error";
										}
								else
								{
										theresult=w.downloadHandler.text;
										if (theresult!=null && theresult!="")
										{
														// Responses are split on '>' after "<br" is removed.
														// For example, "a<br>ID>X>VALID" becomes
														// "a>ID>X>VALID", giving id "ID", assignment "X" and
														// state "VALID".
														theresult = theresult.Replace("<br","");
														string[] words = theresult.Split(">"[0]);
														theresult =  words[1];
														subscriptionAssign = words[2];
														subscriptionState = words[3];
										}
								}
							w.Dispose();
							// A second request, 2 seconds later, is made only when no result was
							// recorded.
							if (theresult==null)
							{
								w = UnityWebRequest.Post(UIAbout.thesaddress, form);   
								yield return new WaitForSeconds (2f*Time.timeScale);
								yield return w.SendWebRequest();
								if (w.result == UnityWebRequest.Result.ConnectionError || w.result == UnityWebRequest.Result.ProtocolError) 
										{
												theresult="Error";
										}
								else
								{
										theresult=w.downloadHandler.text;
										if (theresult!=null && theresult!="")
										{
														theresult = theresult.Replace("<br","");
														string[] words = theresult.Split(">"[0]);
														theresult =  words[1];
														subscriptionAssign = words[2];
														subscriptionState = words[3];
										}
								}
								w.Dispose();
							}
								// Later checks can overwrite messageString, so the last matching
								// case sets the message.
								if (theresult=="")
								{
										messageString=LanguageManager.GetText("IntroNotRegistered");
								}
								if (theresult=="Error")
								{
										messageString=LanguageManager.GetText("IntroValidate");
								}
								// A matching device id with state EXPIRED shows the expired
								// message and leaves the game locked.
								if (Containss(aMacaddress, theresult.ToUpper()) || theresult==SystemInfo.deviceUniqueIdentifier) 
								{
										if (subscriptionState=="EXPIRED")
										{messageString=LanguageManager.GetText("IntroExpired");}
								}
								// Only a matching device id with state VALID unlocks the game and
								// records the assignment value as the expiration.
								if (Containss(aMacaddress, theresult.ToUpper()) || theresult==SystemInfo.deviceUniqueIdentifier) 
								{
										if (subscriptionState=="VALID")
										{
												UIAbout.unlocked=true;
												UIAbout.expiration = subscriptionAssign;
										}
								}
								// A real id that belongs to neither this machine nor this device,
								// and is not "Unassigned", shows the other-computer message.
								if (theresult!=null && theresult!="Error" && !Containss(aMacaddress, theresult.ToUpper()) && theresult!=SystemInfo.deviceUniqueIdentifier && theresult!="" && theresult!="Unassigned")
								{
										messageString=LanguageManager.GetText("IntroComputer");
								}
								Debug.Log("Subscription Unlocked: "+UIAbout.unlocked);
								form=null;
								w=null;
						}
						else
						{
								// Coins are cleared first, so they stay 0 unless a matching device
								// id returns a count.
								UIAbout.koins=0;
								string franchiseKeyCoin = UIAbout.generatePassword(theemail, "PayPerPlay");
								int value=0; 
								if (franchiseKeyCoin==thecode)
								{			
												WWWForm form = new WWWForm();
												form.AddField("id", "null");
												form.AddField("Key", thecode);
												var w = UnityWebRequest.Post(UIAbout.thepaddress, form);    
												yield return w.SendWebRequest();
												if (w.result == UnityWebRequest.Result.ConnectionError || w.result == UnityWebRequest.Result.ProtocolError) 
																{
																theresult="Error";
																}
												else
												{
													theresult=w.downloadHandler.text;
													if (theresult!=null && theresult!="")
													{
														theresult = theresult.Replace("<br","");
														string[] words = theresult.Split(">"[0]);
														theresult =  words[1];
														// The third field is the coin count, parsed as an
														// integer.
														value = Int32.Parse(words[2]);
													}
												}
								w.Dispose();
												if (theresult==null)
												{
													w = UnityWebRequest.Post(UIAbout.thepaddress, form);    
													yield return new WaitForSeconds (2f*Time.timeScale);
													yield return w.SendWebRequest();
													if (w.result == UnityWebRequest.Result.ConnectionError || w.result == UnityWebRequest.Result.ProtocolError) 
																{
																theresult="Error";
																}
													else
													{
														Debug.Log("Tokens: "+theresult);
														theresult=w.downloadHandler.text;
														if (theresult!=null && theresult!="")
														{
															theresult = theresult.Replace("<br","");
															string[] words = theresult.Split(">"[0]);
															theresult =  words[1];
															value = Int32.Parse(words[2]);
														}
													}
													w.Dispose();
												}
								if (theresult=="")
								{
										messageString=LanguageManager.GetText("IntroNotRegistered");
								}
								if (theresult=="Error")
								{
										messageString=LanguageManager.GetText("IntroValidate");
								}
								// Coins are granted only on a device match; a count below 1 is
								// stored as 0 with the coins-finished message.
								if (Containss(aMacaddress, theresult.ToUpper()) || theresult==SystemInfo.deviceUniqueIdentifier) 
								{
										UIAbout.koins=value;	
										if (value<1)
										{
												messageString=LanguageManager.GetText("IntroCoinsFinished");
												UIAbout.koins=0;
										}
								}
								if (theresult!=null && theresult!="Error" && !Containss(aMacaddress, theresult.ToUpper()) && theresult!=SystemInfo.deviceUniqueIdentifier && theresult!="" && theresult!="Unassigned")
								{
										messageString=LanguageManager.GetText("IntroComputer");
								}
								Debug.Log("Koins Unlocked: "+UIAbout.koins);
								form=null;
								w=null;
								}
								else
								{
										// Fallback game key path: a code that does not match locks
										// the game. The email/key message appears only when
										// unibill is false.
										if (UIAbout.generatePassword(theemail, gameNameKEY)!=thecode) 
										{
											UIAbout.unlocked=false;
											if (UIAbout.unibill==false)
											{messageString=LanguageManager.GetText("IntroEmailKeyCode");}
										}
										else
										{
											WWWForm form = new WWWForm();
											form.AddField("id", "null");
											form.AddField("Game", gameNameKEY);
											form.AddField("Key", thecode);
											var w = UnityWebRequest.Post(UIAbout.themaddress, form);   
											yield return w.SendWebRequest();
											if (w.result == UnityWebRequest.Result.ConnectionError || w.result == UnityWebRequest.Result.ProtocolError) 
														{
														theresult="Error";
														}
											else
											{theresult=w.downloadHandler.text;}
											w.Dispose();

											if (theresult==null)
											{
												w = UnityWebRequest.Post(UIAbout.themaddress, form);   
												yield return w.SendWebRequest();
												if (w.result == UnityWebRequest.Result.ConnectionError || w.result == UnityWebRequest.Result.ProtocolError) 
															{
															theresult="Error";
															}
												else
												{theresult=w.downloadHandler.text;}
												w.Dispose();
											}
											
											if (theresult=="")
											{
												messageString=LanguageManager.GetText("IntroNotRegistered");
												UIAbout.unlocked=false;
											}
											// A connection or protocol error unlocks the game, so
											// a correct key still works offline.
											if (theresult=="Error")
											{
												UIAbout.unlocked=true;
											}
											if (Containss(aMacaddress, theresult.ToUpper()) || theresult==SystemInfo.deviceUniqueIdentifier) 
											{
												UIAbout.unlocked=true;
											}
											// A result of "Unassigned" changes nothing here, so
											// the lock state from the earlier checks stays.
											if (theresult!=null && theresult!="Error" && !Containss(aMacaddress, theresult.ToUpper()) && theresult!=SystemInfo.deviceUniqueIdentifier && theresult!="" && theresult!="Unassigned")
											{
												messageString=LanguageManager.GetText("IntroComputer");
												UIAbout.unlocked=false;
											}
											form=null;
											w=null;
										}
								}
						}
						subscriptionAssign=null;
						subscriptionState=null;
						aMacaddress=null;
				}
				
				// Website builds read the published version strings; a failed request keeps the
				// local values copied earlier.
				if (appStore==AppStore.Website) 
				{
					var z = UnityWebRequest.Get("https://www.maker.example/"+gameNameURL+"/downloads/version.txt");
					yield return z.SendWebRequest();
					if (z.result == UnityWebRequest.Result.ConnectionError || z.result == UnityWebRequest.Result.ProtocolError) 
					{}
					else
					{
					publishedversion=z.downloadHandler.text;
					}
				z.Dispose();
					z = UnityWebRequest.Get("https://www.maker.example/"+gameNameURL+"/downloads/mayorversion.txt");
					yield return z.SendWebRequest();
					if (z.result == UnityWebRequest.Result.ConnectionError || z.result == UnityWebRequest.Result.ProtocolError) 
					{}
					else
					{
					publmayorversion=z.downloadHandler.text;
					}
				z.Dispose();
				z=null;
				}

				// Both flags are set only on this final path, after every branch above has
				// finished.
				allchecks=true;
				checkDownload=true;
		}
		
		void Update () 
		{
				// The normal load needs the intro sound to have stopped, the checks and language
				// loading to be done, and more than 7 scaled seconds to have passed. A
				// selectionGame outside 0–4 loads nothing.
				if(!GetComponent<AudioSource>().isPlaying && allchecks && LanguageManager.allDone && Time.time>7f*Time.timeScale)
				{
						if (UISettings.selectionGame==0) {Application.LoadLevel("Game_9Ball");}
						if (UISettings.selectionGame==1) {Application.LoadLevel("Game_8Ball");}
						if (UISettings.selectionGame==2) {Application.LoadLevel("Game_3Balls");}
						if (UISettings.selectionGame==3) {Application.LoadLevel("Game_Straight");}
						if (UISettings.selectionGame==4) {Application.LoadLevel("Game_Snooker");}
				}

				// Fallback after 15 scaled seconds: it loads the scene even if the checks are
				// still waiting, and first unlocks when the saved game key matches offline.
				if (Time.time>15f*Time.timeScale)
				{
						if (UIAbout.unlocked==false && theemail.Length>6 && UIAbout.generatePassword(theemail, gameNameKEY)==thecode) {UIAbout.unlocked=true;}
						if (UISettings.selectionGame==0) {Application.LoadLevel("Game_9Ball");}
						if (UISettings.selectionGame==1) {Application.LoadLevel("Game_8Ball");}
						if (UISettings.selectionGame==2) {Application.LoadLevel("Game_3Balls");}
						if (UISettings.selectionGame==3) {Application.LoadLevel("Game_Straight");}
						if (UISettings.selectionGame==4) {Application.LoadLevel("Game_Snooker");}
				}
				UpdateInterface();
		}


		// Controls interface
		
		public void InitInterface()
		{
				textMessage.gameObject.SetActive(false);
				buttonDownload.gameObject.SetActive(false);
		}
		public void UpdateInterface()
		{				
				// Reapplied every frame, so any later change to messageString shows up at once.
				if (!string.IsNullOrEmpty(messageString)) 
				{
						textMessage.text = messageString;
						textMessage.gameObject.SetActive (true);
				}
				else 
				{
						textMessage.gameObject.SetActive (false);
				}

				if (checkDownload)
				{
						// An exact string comparison is used, so any difference from the published
						// text, including stray whitespace, shows the button.
						if (appStore==AppStore.Website && publmayorversion!=mayorversion)
						{
								buttonDownload.GetComponentInChildren<UnityEngine.UI.Text>().text = LanguageManager.GetText("Download New Version");
								buttonDownload.gameObject.SetActive (true);
						}
						else
						{
								buttonDownload.gameObject.SetActive (false);
						}
						// Cleared so the button is decided only once per version lookup.
						checkDownload=false;
				}
		}
		
		public void OnClickButtonDownload()
		{
				Debug.Log("Donwload...");
				// Platforms not listed here open nothing.
				if(Application.platform == RuntimePlatform.OSXPlayer)
				{	
						Application.OpenURL("https://www.maker.example/Billiards/downloads/MacOSX/Billiards.zip");
				}
				if(Application.platform == RuntimePlatform.WindowsPlayer)
				{	
						Application.OpenURL("https://www.maker.example/Billiards/downloads/Windows/Billiards.zip");
				}
				if(Application.platform == RuntimePlatform.LinuxPlayer)
				{	
						Application.OpenURL("https://www.maker.example/Billiards/downloads/Linux/Billiards.zip");
				}
				if(Application.platform == RuntimePlatform.Android)
				{	
						Application.OpenURL("https://www.maker.example/Billiards/downloads/Android/Billiards.apk");
				}
		}

		/// <summary>
		/// Linear scan that returns true if any element equals the word. A null slot never equals a
		/// non-null word, and an empty array gives false.
		/// </summary>
		bool Containss(string[] arreglo, string palabra)
		{
				bool esta=false;
				for (int i=0; i<arreglo.Length; i++)
				{
						if (arreglo[i]==palabra)
						{
								esta=true;
						}
				}
				return esta;
		}

}
