/*
 * Records in a loop from the default microphone into this object's AudioSource, using the device's
 * top rate or 44100 Hz when caps report zero; PlaySound stops recording and plays it.
 */
using UnityEngine;

public class RecordOnGain : MonoBehaviour {
	private AudioSource goAudioSource;
	private int minFreq;
	private int maxFreq;

	// Use this for initialization
	void Start () {
		goAudioSource = GetComponent<AudioSource>();
		Microphone.GetDeviceCaps(null, out minFreq, out maxFreq);

		if(minFreq == 0 && maxFreq == 0){
			maxFreq = 44100;
		}

		goAudioSource.clip = Microphone.Start(null, true, 999, maxFreq);

	}
	void Update () {
	}

	void PlaySound(){
		Microphone.End(null);
		goAudioSource.Play();
	}
}
