using System.Collections.Generic;
using UnityEngine;
using Welremex;
using static ModLoader;

/// <summary>
/// Plays the game's sounds by name. The server sends which clips each name has; the clips are
/// engine assets loaded by path. Positions are real ones. The volumes are the audio settings (dB),
/// taken again whenever VolumeVersion changes.
/// </summary>
[ModManager]
public static class AudioManager
{
	private const string TorchAudio = "torch";
	private const string MenuBrowseClipsPath = "audio/menubrowse";
	private const int TorchSourceCount = 4;
	private const float TorchRange = 16f;
	private const double TorchUpdateInterval = 0.5;

	private static readonly Dictionary<string, AudioClip[]> clips = new Dictionary<string, AudioClip[]>();
	private static readonly Dictionary<Vector3, float> torches = new Dictionary<Vector3, float>();
	private static readonly Dictionary<string, float> biomeWeights = new Dictionary<string, float>();
	private static readonly Dictionary<string, AudioSource> ambientSources = new Dictionary<string, AudioSource>();
	private static readonly AudioSource[] torchSources = new AudioSource[TorchSourceCount];
	private static readonly float[] torchSourceVolumes = new float[TorchSourceCount];
	private static AudioSource source2D;
	private static AudioClip[] menuBrowseClips;
	private static float underWaterWeight;
	private static int appliedVolumeVersion = -1;
	private static float effectsVolume;
	private static float ambientVolume;
	private static float torchVolume;
	private static float menuVolume;
	private static double nextTorchUpdate;

	/// <summary>
	/// ReceiveAudioMapping: S32 count, then per name: string name, S32 clip count, and that many
	/// strings, each the asset path of a clip. Replaces the whole mapping.
	/// </summary>
	public static void Initialize(ByteReader data)
	{
		clips.Clear();
		int count = data.ReadS32();
		for (int i = 0; i < count; i++)
		{
			string name = data.ReadString();
			AudioClip[] named = new AudioClip[data.ReadS32()];
			for (int j = 0; j < named.Length; j++)
			{
				named[j] = Resources.Load<AudioClip>(data.ReadString());
			}
			clips[name] = named;
		}
	}

	/// <summary>
	/// PlayAudio: string name, Vector3 real position (three F32), F32 volume.
	/// </summary>
	public static void Play(ByteReader data)
	{
		string name = data.ReadString();
		Vector3 position = data.ReadVector3Single();
		Play(position, name, data.ReadF32());
	}

	/// <summary>
	/// Plays a sound without position, as the interface's own.
	/// </summary>
	public static void Play(string name)
	{
		if (TryGetClip(name, out AudioClip clip))
		{
			GetSource2D().PlayOneShot(clip, effectsVolume);
		}
	}

	public static void Play(Vector3 positionReal, string name, float volume = 1f)
	{
		if (TryGetClip(name, out AudioClip clip))
		{
			AudioSource.PlayClipAtPoint(clip, FloatingOrigin.RealToFake(positionReal), volume * effectsVolume);
		}
	}

	/// <summary>
	/// ReceiveBiomeData: S32 count, then per biome: string name of its ambient sound, F32 weight
	/// (0..1). Biomes not listed fall silent.
	/// </summary>
	public static void SetBiomes(ByteReader data)
	{
		biomeWeights.Clear();
		int count = data.ReadS32();
		for (int i = 0; i < count; i++)
		{
			string name = data.ReadString();
			biomeWeights[name] = data.ReadF32();
		}
		List<string> stopped = new List<string>();
		foreach (KeyValuePair<string, AudioSource> pair in ambientSources)
		{
			if (!biomeWeights.ContainsKey(pair.Key))
			{
				stopped.Add(pair.Key);
			}
		}
		foreach (string name in stopped)
		{
			Object.Destroy(ambientSources[name].gameObject);
			ambientSources.Remove(name);
		}
		foreach (KeyValuePair<string, float> pair in biomeWeights)
		{
			if (!ambientSources.ContainsKey(pair.Key) && TryGetClip(pair.Key, out AudioClip clip))
			{
				AudioSource source = CreateSource("Ambient " + pair.Key, 0f);
				source.clip = clip;
				source.volume = 0f;
				source.Play();
				ambientSources[pair.Key] = source;
			}
		}
	}

	/// <summary>
	/// Torches near the player crackle; the volume is the torch type's own.
	/// </summary>
	public static void AddTorch(Vector3 positionReal, float volume)
	{
		if (volume > 0f)
		{
			torches[positionReal] = volume;
		}
	}

	public static void RemoveTorch(Vector3 positionReal)
	{
		torches.Remove(positionReal);
	}

	/// <summary>
	/// How far the surroundings are muffled, from 0 (not) to 1 (silent): ambient sounds and torches
	/// play at 1 - weight.
	/// </summary>
	public static void SetUnderWaterWeight(float weight)
	{
		underWaterWeight = weight;
	}

	public static void PlayRandomMenuBrowseclip()
	{
		if (menuBrowseClips == null)
		{
			menuBrowseClips = Resources.LoadAll<AudioClip>(MenuBrowseClipsPath);
		}
		if (menuBrowseClips.Length > 0)
		{
			GetSource2D().PlayOneShot(menuBrowseClips[UnityEngine.Random.Range(0, menuBrowseClips.Length)], menuVolume);
		}
	}

	public static void Update()
	{
		SavedVariables.Variables variables = SavedVariables.Get;
		if (variables.VolumeVersion != appliedVolumeVersion)
		{
			appliedVolumeVersion = variables.VolumeVersion;
			float master = DecibelToLinear(variables.MasterVolume);
			effectsVolume = master * DecibelToLinear(variables.EffectsVolume);
			ambientVolume = master * DecibelToLinear(variables.AmbientVolume);
			torchVolume = master * DecibelToLinear(variables.TorchVolume);
			menuVolume = master * DecibelToLinear(variables.MenuVolume);
		}

		float surroundings = 1f - underWaterWeight;
		foreach (KeyValuePair<string, AudioSource> pair in ambientSources)
		{
			pair.Value.volume = biomeWeights[pair.Key] * ambientVolume * surroundings;
		}

		if (Welremex.Time.SecondsSinceStartDouble >= nextTorchUpdate)
		{
			nextTorchUpdate = Welremex.Time.SecondsSinceStartDouble + TorchUpdateInterval;
			PlaceTorchSources();
		}
		for (int i = 0; i < TorchSourceCount; i++)
		{
			if (torchSources[i] != null)
			{
				torchSources[i].volume = torchSourceVolumes[i] * torchVolume * surroundings;
			}
		}
	}

	/// <summary>
	/// Puts the torch sources on the nearest torches within range of the player, nearest first;
	/// the sources left over go quiet.
	/// </summary>
	private static void PlaceTorchSources()
	{
		Vector3[] nearest = new Vector3[TorchSourceCount];
		float[] distances = new float[TorchSourceCount];
		int found = 0;
		if (PlayerBody.Exists && clips.ContainsKey(TorchAudio))
		{
			Vector3 player = PlayerBody.PositionReal;
			foreach (KeyValuePair<Vector3, float> torch in torches)
			{
				float distance = (torch.Key - player).sqrMagnitude;
				if (distance > TorchRange * TorchRange || (found == TorchSourceCount && distance >= distances[found - 1]))
				{
					continue;
				}
				int i = found < TorchSourceCount ? found++ : found - 1;
				for (; i > 0 && distances[i - 1] > distance; i--)
				{
					nearest[i] = nearest[i - 1];
					distances[i] = distances[i - 1];
				}
				nearest[i] = torch.Key;
				distances[i] = distance;
			}
		}
		for (int i = 0; i < TorchSourceCount; i++)
		{
			AudioSource source = torchSources[i];
			if (i >= found)
			{
				torchSourceVolumes[i] = 0f;
				if (source != null)
				{
					source.Stop();
				}
				continue;
			}
			if (source == null && TryGetClip(TorchAudio, out AudioClip clip))
			{
				source = torchSources[i] = CreateSource("Torch", 1f);
				source.clip = clip;
			}
			if (source == null)
			{
				continue;
			}
			source.transform.position = FloatingOrigin.RealToFake(nearest[i]);
			torchSourceVolumes[i] = torches[nearest[i]];
			if (!source.isPlaying)
			{
				source.Play();
			}
		}
	}

	[ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearaudio")]
	private static void Clear()
	{
		clips.Clear();
		torches.Clear();
		biomeWeights.Clear();
		foreach (AudioSource source in ambientSources.Values)
		{
			Object.Destroy(source.gameObject);
		}
		ambientSources.Clear();
		foreach (AudioSource source in torchSources)
		{
			if (source != null)
			{
				source.Stop();
			}
		}
		underWaterWeight = 0f;
	}

	private static bool TryGetClip(string name, out AudioClip clip)
	{
		clip = null;
		if (clips.TryGetValue(name, out AudioClip[] named) && named.Length > 0)
		{
			clip = named[UnityEngine.Random.Range(0, named.Length)];
		}
		return clip != null;
	}

	private static AudioSource GetSource2D()
	{
		if (source2D == null)
		{
			source2D = CreateSource("Interface audio", 0f);
			source2D.loop = false;
		}
		return source2D;
	}

	/// <summary>
	/// -80 dB gives 0.0001, 0 dB gives 1.
	/// </summary>
	private static float DecibelToLinear(float decibel)
	{
		return Mathf.Pow(10f, decibel / 20f);
	}

	/// <summary>
	/// A looping source; spatialBlend 0 is heard everywhere, 1 from its position.
	/// </summary>
	private static AudioSource CreateSource(string name, float spatialBlend)
	{
		AudioSource source = new GameObject(name).AddComponent<AudioSource>();
		source.loop = true;
		source.spatialBlend = spatialBlend;
		return source;
	}
}
