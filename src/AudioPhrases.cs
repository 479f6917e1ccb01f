/*
 * Plays a recorded voice clip in the current language whenever another script puts a phrase into
 * the static toSpeak string. Update checks toSpeak every frame and starts Speak for it. Speak
 * waits until the AudioSource is free, finds the phrase's index in myPhrases and plays the clip
 * that LanguageClip returns for that index. Each language array is parallel to myPhrases, so index
 * i in every array is the same phrase.
 */
using System;
using UnityEngine.Networking;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;


[System.Serializable]
public class AudioPhrases : MonoBehaviour
{

    public static string toSpeak = "";

    public string[] myPhrases;

    public AudioClip[] englishAudios, frenchAudios, italianAudios, germanAudios, spanishAudios, portugueseAudios, russianAudios, chineseAudios, japaneseAudios, koreanAudios, hindiAudios, arabicAudios;

    bool istalking;

 

    public virtual void Awake()
    {

        DontDestroyOnLoad(this);
    }


    public virtual void Update()
    {

        if (toSpeak != "")

        {

            StartCoroutine(Speak(toSpeak));

        }
    }

    public virtual IEnumerator Speak(string phrase)
    {

        // Cleared before the first yield, so Update does not start another coroutine for the same
        // request on the next frame.
        toSpeak = "";

        while (GetComponent<AudioSource>().isPlaying || istalking == true)

        {

            yield return new WaitForSeconds(0.4f);

        }

 

        // Only the first matching entry plays; a phrase not found in myPhrases ends the coroutine
        // silently.
        for (int i = 0; i < myPhrases.Length; i++)
        {
            if (phrase == myPhrases[i])
            {
                GetComponent<AudioSource>().volume = UISettings.volumeNT;
                GetComponent<AudioSource>().clip = LanguageClip(i);
                GetComponent<AudioSource>().Play();
                yield break;

            }

        }

    }

 

    public virtual AudioClip LanguageClip(int n)

    {

        // English is used for language 0 and for any value with no case below.
        AudioClip[] clips = englishAudios;

        switch (UISettings.defaultLanguage)

        {

            case 1:
                clips = frenchAudios;
                break;
            case 2:
                clips = germanAudios;
                break;
            case 3:
                clips = italianAudios;
                break;
            case 4:
                clips = portugueseAudios;
                break;
            case 5:
                clips = spanishAudios;
                break;
            case 6:
                clips = russianAudios;
                break;
            case 7:
                clips = japaneseAudios;
                break;
            case 8:
                clips = chineseAudios;
                break;
            case 9:
                clips = koreanAudios;
                break;
            case 10:
                clips = arabicAudios;
                break;
            case 11:
                clips = hindiAudios;
                break;

        }



        // Falls back to English when the chosen array is unassigned, too short or has an empty
        // slot; for example n = 5 with three French clips gives englishAudios[5], so englishAudios
        // must hold a clip at every phrase index.
        if (clips == null || n >= clips.Length || clips[n] == null)

        {

            clips = englishAudios;

        }

 

        return clips[n];

    }
}
