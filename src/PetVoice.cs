/*
 * Speaks the pet's lines through a cloud TTS clip or an in-game formant synthesizer, with volume,
 * speed and pitch taken from config or derived per line from text and mood. Speak stores the
 * chosen values in _now and Last, then routes to Cloud when a TTS URL is set and to SpeakGame
 * otherwise; Cloud falls back to SpeakGame when no clip arrives. SpeakGame builds the synthesizer
 * once through Build, applies the values in Tune, then speaks. Tick logs a one-shot playback check
 * after a synthesized line, and Stop silences both sources.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using Strobotnik.Klattersynth;
using UnityEngine;

namespace PetCompanion;

internal sealed class PetVoice
{
	internal struct Dyn
	{
		internal float Volume;

		internal float Speed;

		internal float Pitch;
	}

	private TTSVoice _tts;

	private AudioSource _src;

	private readonly PetFollower _f;

	/// <summary>
	/// Latches after the first build exception, so Build never retries for this instance.
	/// </summary>
	private bool _failed;

	/// <summary>
	/// Settings used by the latest Speak call; null means the clamped config values were used.
	/// </summary>
	internal Dyn? Last;

	private Dyn? _now;

	private AudioSource _cloud;

	/// <summary>
	/// Time at which Tick logs its playback check; zero or less means no check is pending.
	/// </summary>
	private float _checkAt;

	/// <summary>
	/// Builds a fresh two-element array on each call; an entry stays null until Build or Cloud has
	/// created that source.
	/// </summary>
	internal AudioSource[] Sources => new AudioSource[2] { _src, _cloud };

	private float Vol
	{
		get
		{
			if (_now.HasValue)
			{
				return _now.Value.Volume;
			}
			return Mathf.Clamp(TuneConfig.Volume.Value, 0f, 2f);
		}
	}

	private float Spd
	{
		get
		{
			if (_now.HasValue)
			{
				return _now.Value.Speed;
			}
			return Mathf.Clamp(TuneConfig.Speed.Value, 0.5f, 1.6f);
		}
	}

	private float Pit
	{
		get
		{
			if (_now.HasValue)
			{
				return _now.Value.Pitch;
			}
			return Mathf.Clamp(TuneConfig.Pitch.Value, 0.5f, 2f);
		}
	}

	internal PetVoice(PetFollower f)
	{
		_f = f;
	}

	/// <summary>
	/// Returns true once _tts exists, and false after any earlier or current failure.
	/// </summary>
	private bool Build()
	{
		if (_tts != null)
		{
			return true;
		}
		if (_failed)
		{
			return false;
		}
		try
		{
			GameObject go = new GameObject("PetVoice");
			// Components added to an inactive object don't run Awake until it is activated below,
			// by which time tts.voices has been assigned.
			go.SetActive(false);
			go.transform.SetParent(_f.transform, false);
			go.transform.localPosition = Vector3.up * 0.8f;
			AudioSource src = go.AddComponent<AudioSource>();
			src.playOnAwake = false;
			src.spatialBlend = 0.85f;
			src.minDistance = 2f;
			src.maxDistance = 22f;
			src.rolloffMode = AudioRolloffMode.Linear;
			src.pitch = 1f;
			src.volume = 1f;
			if (AudioManager.instance != null && AudioManager.instance.TTSSoundGroup != null)
			{
				src.outputAudioMixerGroup = AudioManager.instance.TTSSoundGroup;
			}
			Speech[] voices = new Speech[2];
			for (int i = 0; i < 2; i++)
			{
				GameObject child = new GameObject("Voice" + i);
				child.transform.SetParent(go.transform, false);
				Speech speech = child.AddComponent<Speech>();
				speech.voiceBaseFrequency = 330;
				speech.voicingSource = i != 0;
				voices[i] = speech;
			}
			TTSVoice tts = go.AddComponent<TTSVoice>();
			tts.voices = voices;
			go.SetActive(true);
			_tts = tts;
			_src = src;
			Plugin.Log.LogInfo("Pet voice ready (built by hand)");
			return true;
		}
		catch (Exception ex)
		{
			_failed = true;
			Plugin.Log.LogWarning("Pet voice build failed: " + ex);
			return false;
		}
	}

	/// <summary>
	/// Starts from 0.7 volume, 0.95 speed and 1.0 pitch, shifts them by mood, then by bangs,
	/// ellipses, questions, shouting and length, and finally clamps. Example: "HELP!!" as Scared
	/// gives 0.8/1.15/1.15 from mood; two bangs add 0.2 volume and four capitals out of four
	/// letters add 0.15, ending at volume 1.15, speed 1.15, pitch 1.15.
	/// </summary>
	internal static Dyn Compute(string text, Mood mood)
	{
		float volume = 0.7f;
		float speed = 0.95f;
		float pitch = 1f;
		switch (mood)
		{
		case Mood.Excited:
			volume += 0.25f;
			speed += 0.2f;
			pitch += 0.1f;
			break;
		case Mood.Happy:
			volume += 0.1f;
			speed += 0.08f;
			pitch += 0.05f;
			break;
		case Mood.Angry:
			volume += 0.3f;
			speed += 0.1f;
			pitch -= 0.1f;
			break;
		case Mood.Sad:
			volume -= 0.25f;
			speed -= 0.2f;
			pitch -= 0.1f;
			break;
		case Mood.Worried:
			volume -= 0.1f;
			speed += 0.05f;
			pitch += 0.05f;
			break;
		case Mood.Scared:
			volume += 0.1f;
			speed += 0.2f;
			pitch += 0.15f;
			break;
		case Mood.Surprised:
			volume += 0.2f;
			speed -= 0.05f;
			pitch += 0.15f;
			break;
		case Mood.Proud:
			volume += 0.1f;
			speed -= 0.08f;
			pitch -= 0.03f;
			break;
		}
		string value = text ?? "";
		int bangs = 0;
		int letters = 0;
		int upper = 0;
		foreach (char c in value)
		{
			if (c == '!' || c == '\uff01')
			{
				bangs++;
			}
			else if (char.IsLetter(c))
			{
				letters++;
				if (char.IsUpper(c))
				{
					upper++;
				}
			}
		}
		volume += Mathf.Min(0.3f, 0.1f * (float)bangs);
		if (value.Contains("...") || value.Contains("\u2026"))
		{
			speed -= 0.1f;
		}
		if (value.Contains("?") || value.Contains("\uff1f"))
		{
			pitch += 0.05f;
		}
		// Counts as shouting only with at least four letters, more than half of them upper case.
		if (letters >= 4 && (float)upper > (float)letters * 0.5f)
		{
			volume += 0.15f;
		}
		if (value.Length > 60)
		{
			speed += 0.05f;
		}
		return new Dyn
		{
			Volume = Mathf.Clamp(volume, 0.25f, 1.5f),
			Speed = Mathf.Clamp(speed, 0.6f, 1.4f),
			Pitch = Mathf.Clamp(pitch, 0.7f, 1.5f)
		};
	}

	/// <summary>
	/// AudioSource pitch raises both tempo and pitch, so the synth base frequency is divided by
	/// speed to keep the net pitch near 250 × Pit. Example: Pit 1.0 at speed 1.25 gives 200, and
	/// 200 × 1.25 = 250.
	/// </summary>
	private void Tune()
	{
		if (_src != null)
		{
			float speed = Spd;
			_src.volume = Vol;
			_src.pitch = speed;
			int freq = Mathf.RoundToInt(250f * Pit / speed);
			foreach (Speech voice in _tts.voices)
			{
				if (voice != null)
				{
					voice.voiceBaseFrequency = freq;
				}
			}
		}
	}

	/// <summary>
	/// An explicit dyn wins; otherwise Compute runs when AI is ready and AiVoice is on, taking the
	/// mood from the argument, then the pet's voice mood, then its current mood; otherwise null
	/// leaves config values in force. Blank text or a disabled voice does nothing.
	/// </summary>
	internal void Speak(string text, string lang = null, Mood? mood = null, Dyn? dyn = null)
	{
		if (!Plugin.Voice.Value || string.IsNullOrWhiteSpace(text))
		{
			return;
		}
		if (dyn.HasValue)
		{
			_now = dyn;
		}
		else if (AiConfig.Ready && TuneConfig.AiVoice.Value && _f != null)
		{
			_now = Compute(text, mood ?? _f.VoiceMood ?? _f.CurrentMood);
		}
		else
		{
			_now = null;
		}
		Last = _now;
		if (!string.IsNullOrWhiteSpace(AiConfig.TtsUrl.Value) && _f != null)
		{
			_f.StartCoroutine(Cloud(text));
			return;
		}
		SpeakGame(text, lang);
	}

	/// <summary>
	/// Runs as a coroutine on the follower. When AiClient.Speak yields no clip, the line is
	/// synthesized instead; otherwise the clip plays on a source created on first use, with Spd as
	/// its playback pitch.
	/// </summary>
	private IEnumerator Cloud(string text)
	{
		AudioClip clip = null;
		string err = null;
		yield return AiClient.Speak(text, delegate(AudioClip c, string e)
		{
			clip = c;
			err = e;
		});
		if (clip == null)
		{
			Plugin.Log.LogWarning("Pet cloud voice: " + err);
			SpeakGame(text, null);
			yield break;
		}
		if (_cloud == null)
		{
			GameObject go = new GameObject("PetCloudVoice");
			go.transform.SetParent(_f.transform, false);
			go.transform.localPosition = Vector3.up * 0.8f;
			_cloud = go.AddComponent<AudioSource>();
			_cloud.spatialBlend = 0.85f;
			_cloud.minDistance = 2f;
			_cloud.maxDistance = 22f;
			_cloud.rolloffMode = AudioRolloffMode.Linear;
			if (AudioManager.instance != null && AudioManager.instance.TTSSoundGroup != null)
			{
				_cloud.outputAudioMixerGroup = AudioManager.instance.TTSSoundGroup;
			}
		}
		_cloud.Stop();
		_cloud.volume = Vol;
		_cloud.pitch = Spd;
		_cloud.clip = clip;
		_cloud.Play();
	}

	private void SpeakGame(string text, string lang)
	{
		if (!Build())
		{
			return;
		}
		Tune();
		string code = (string.IsNullOrEmpty(lang) ? Lang.CurrentCode() : lang);
		// Codes starting with "vi" are tuned but never spoken by the synthesizer.
		if (!code.StartsWith("vi"))
		{
			try
			{
				string spoken = text;
				// ResolveLocale may rewrite spoken through ref, so the rewritten text is what
				// gets spoken and logged.
				string locale = TTSPronunciation.ResolveLocale(ref spoken, code);
				_tts.TTSSpeakNow(spoken, false, locale);
				_checkAt = Time.time + 1.5f;
				Plugin.Log.LogInfo("Pet voice speaks [" + locale + "]: " + spoken);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("Pet voice speak: " + ex.Message);
			}
		}
	}

	/// <summary>
	/// Fires once after the armed time passes, then resets _checkAt to zero so it stays idle until
	/// the next synthesized line.
	/// </summary>
	internal void Tick()
	{
		if (!(_checkAt <= 0f) && !(Time.time < _checkAt) && _src != null)
		{
			_checkAt = 0f;
			Plugin.Log.LogInfo("Pet voice check: playing=" + _src.isPlaying + " volume=" + _src.volume + " mixer=" + ((_src.outputAudioMixerGroup != null) ? _src.outputAudioMixerGroup.name : "none") + " active=" + _src.gameObject.activeInHierarchy + " speaking=" + (_tts != null && _tts.isSpeaking));
		}
	}

	internal void Stop()
	{
		if (_tts != null)
		{
			_tts.StopAndClearVoice();
		}
		if (_cloud != null)
		{
			_cloud.Stop();
		}
	}
}
