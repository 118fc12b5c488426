/*
 * Spawns fading line trails from incoming byte messages and steers them each frame through mod
 * callbacks. ProcessTriggerParticles decodes a message and hands it to TriggerParticleStraight,
 * which clones a loaded prefab, colours it from the sky and stores it under a rising ID. Reset
 * must run on main menu load to create the list that the other callbacks use. UpdateParticles
 * fades and removes trails each frame, and Shift moves them when the origin shifts.
 */
using System;
using static ModLoader;
using Welremex;
using Welremex.Collections;
using Shared;
using UnityEngine;

[ModManager]
public static class ParticleManager
{
	public static void ProcessTriggerParticles(ByteReader reader)
	{
		// The first byte picks the kind; only TrailDefault is decoded, and for other kinds nothing
		// more is read from the reader.
		EParticleType eParticleType = (EParticleType)reader.ReadU8();
		if (eParticleType == EParticleType.TrailDefault)
		{
			// C# evaluates arguments left to right, so the wire order is start, end, then fade
			// seconds.
			ParticleManager.TriggerParticleStraight(reader.ReadVector3Single(), reader.ReadVector3Single(), reader.ReadF32());
		}
	}

	public static void TriggerParticleStraight(Vector3 start, Vector3 end, float fadeoutSeconds)
	{
		if (!SavedVariables.Get.ParticleEffects)
		{
			return;
		}
		if (ParticleManager.PrototypeStraight == null)
		{
			// The prefab is loaded once and then cached for later trails.
			ParticleManager.PrototypeStraight = Resources.Load<GameObject>("BulletTrailStraight");
		}
		GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(ParticleManager.PrototypeStraight);
		LineRenderer component = gameObject.GetComponent<LineRenderer>();
		ParticleManager.ActiveParticle activeParticle = new ParticleManager.ActiveParticle
		{
			Position1 = start,
			Position2 = end,
			ParticleType = EParticleType.TrailDefault,
			AttachedObject = component,
			FadeoutTimeMultiplier = 1f / fadeoutSeconds
		};
		activeParticle.Start();
		ParticleManager.ActiveParticles[ParticleManager.NextParticleID++] = activeParticle;
	}

	[ModLoader.ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.resetparticlemanager")]
	private static void Reset()
	{
		// Resets the ID counter and drops the old entries, which are not destroyed here.
		ParticleManager.ActiveParticles = new SortedList<int, ParticleManager.ActiveParticle>(100, null);
		ParticleManager.NextParticleID = 1;
	}

	[ModLoader.ModCallback(EModCallbackType.OnOriginShift, "welremex.shiftparticles")]
	private static void Shift(Welremex.Vector3Int shift)
	{
		Vector3 vector = -shift.Vector;
		// The loop runs backwards so RemoveAt does not shift entries that have not been visited
		// yet.
		for (int i = ParticleManager.ActiveParticles.Count - 1; i >= 0; i--)
		{
			ParticleManager.ActiveParticle valueAtIndex = ParticleManager.ActiveParticles.GetValueAtIndex(i);
			// Unity's null check is also true for objects that were destroyed elsewhere.
			if (valueAtIndex.AttachedObject == null)
			{
				ParticleManager.ActiveParticles.RemoveAt(i, 1);
			}
			else
			{
				// OnShift only moves the transform, so the struct copy does not need to be written
				// back.
				valueAtIndex.OnShift(vector);
			}
		}
	}

	[ModLoader.ModCallback(EModCallbackType.OnUpdate, "welremex.updateparticles")]
	private static void UpdateParticles()
	{
		if (ParticleManager.ActiveParticles == null || ParticleManager.ActiveParticles.Count == 0)
		{
			return;
		}
		ParticleManager.GeneralParticleData generalParticleData;
		generalParticleData.DeltaTime = UnityEngine.Time.deltaTime;
		for (int i = ParticleManager.ActiveParticles.Count - 1; i >= 0; i--)
		{
			ParticleManager.ActiveParticle valueAtIndex = ParticleManager.ActiveParticles.GetValueAtIndex(i);
			if (valueAtIndex.AttachedObject == null)
			{
				ParticleManager.ActiveParticles.RemoveAt(i, 1);
			}
			else if (valueAtIndex.Update(ref generalParticleData))
			{
				// The entry is a struct copy, so without this write-back the reduced
				// AlphaMultiplier would be lost.
				ParticleManager.ActiveParticles.SetValueAtIndex(i, valueAtIndex);
			}
			else
			{
				ParticleManager.ActiveParticles.RemoveAt(i, 1);
			}
		}
	}

	private static GameObject PrototypeStraight;

	private static SortedList<int, ParticleManager.ActiveParticle> ActiveParticles;

	private static int NextParticleID;

	/// <summary>
	/// A shared two-slot array that is reused for each trail's SetPositions call.
	/// </summary>
	private static Vector3[] StartEndBuffer = new Vector3[2];

	private struct ActiveParticle
	{
		public void Start()
		{
			EParticleType particleType = this.ParticleType;
			LineRenderer lineRenderer = (LineRenderer)this.AttachedObject;
			Color startColorDefault = ParticleManager.ActiveParticle.GetStartColorDefault();
			lineRenderer.startColor = startColorDefault;
			lineRenderer.endColor = startColorDefault;
			// Stored positions are real, and they are converted to floating-origin space for
			// rendering.
			ParticleManager.StartEndBuffer[0] = FloatingOrigin.RealToFake(this.Position1);
			ParticleManager.StartEndBuffer[1] = FloatingOrigin.RealToFake(this.Position2);
			lineRenderer.SetPositions(ParticleManager.StartEndBuffer);
			this.StartAlpha = (byte)(startColorDefault.a * 255f);
			this.AlphaMultiplier = 1f;
		}

		public bool Update(ref ParticleManager.GeneralParticleData data)
		{
			EParticleType particleType = this.ParticleType;
			this.AlphaMultiplier -= data.DeltaTime * this.FadeoutTimeMultiplier;
			if (this.AlphaMultiplier <= 0f)
			{
				UnityEngine.Object.Destroy(this.AttachedObject.gameObject);
				return false;
			}
			LineRenderer lineRenderer = (LineRenderer)this.AttachedObject;
			Color startColor = lineRenderer.startColor;
			// The constant is 1/255, which undoes the *255 from Start, so the alpha fades linearly
			// from its starting value to zero.
			startColor.a = (float)this.StartAlpha * 0.003921569f * this.AlphaMultiplier;
			lineRenderer.startColor = startColor;
			lineRenderer.endColor = startColor;
			return true;
		}

		private static Color GetStartColorDefault()
		{
			Color color = TOD_Sky.Instance.SampleSkyColor();
			// For example, with SunAltitude 40 and LerpValue 0.5, Lerp(0.2, 0.8, 0.5) gives 0.5;
			// the result always stays within 0.2 to 1.
			color.a = Mathf.Clamp(Mathf.Lerp(0.2f, TOD_Sky.Instance.SunAltitude * 0.02f, TOD_Sky.Instance.LerpValue), 0.2f, 1f);
			return color;
		}

		public void OnShift(Vector3 shift)
		{
			Transform transform = this.AttachedObject.transform;
			// Shift receives the negated origin shift, so the trail keeps its place in the world.
			transform.position += shift;
		}

		public Vector3 Position1;

		public Vector3 Position2;

		public Component AttachedObject;

		public float AlphaMultiplier;

		public float FadeoutTimeMultiplier;

		public EParticleType ParticleType;

		public byte StartAlpha;
	}

	private struct GeneralParticleData
	{
		public float DeltaTime;
	}
}
