/*
 * Draws an immediate-mode developer panel in the top-left corner. It offers toggles for height
 * mapping, normal mapping and eye adaptation, and buttons for torch relighting, type and heap
 * dumps, and profiling. The two mapping flags are static and shared with SetStates, and both paths
 * push them to global shader keywords through UpdateShader.
 */
using static ModLoader;
using Welremex.Helpers;
using System;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace Welremex.UI.DevMenu
{
	public class ShaderFeatures : MonoBehaviour
	{
		private static bool Height = true;
		private static bool Normal = true;

		public static void SetStates(bool height, bool normal)
		{
			Height = height;
			Normal = normal;
			UpdateShader();
		}

		private static void UpdateShader()
		{
			Helper.SetShaderKeyword("PIP_HEIGHTMAP", Height);
			Helper.SetShaderKeyword("PIP_NORMALMAP", Normal);
		}

		private void OnGUI()
		{
			GUILayout.BeginArea(new Rect(15, 15, 200, 500), "Dev features");
			GUILayout.BeginVertical();
			GUILayout.Space(25f);

			// Toggles return their new state on each GUI pass; a change is applied only after the
			// layout is closed, further down.
			bool height = GUILayout.Toggle(Height, "Heightmapping");
			bool normal = GUILayout.Toggle(Normal, "Normalmapping");

			Camera cam = Camera.main;
			if (cam != null) {
				PostProcessingBehaviour post = cam.GetComponent<PostProcessingBehaviour>();
				if (post != null) {
					// Eye adaptation is read from and written to the camera's post-processing
					// profile directly, and the new choice is also stored in saved settings.
					bool prev = post.profile.eyeAdaptation.enabled;
					bool eyeAdaptation = GUILayout.Toggle(prev, "Eye Adaptation");
					if(prev != eyeAdaptation) {
						post.profile.eyeAdaptation.enabled = eyeAdaptation;
						SavedVariables.Get.EyeAdaptation = eyeAdaptation;
					}
				}
			}

			if(GUILayout.Button("Recalculate all torches")) {
				GameManager.WorldContext.World?.LightingManager.RecalculateAll();
			}

			if (GUILayout.Button("Dump Types to debug/types.json"))
			{
				JSON.JSONNode node = new(JSON.NodeType.Object);
				foreach(var pair in ItemTypes._TypeByUShort)
				{
					// Entries are keyed by the numeric type id as text, so the dump maps each
					// ushort id to that type's debug JSON.
					node[pair.Key.ToString()] = pair.Value.ToJSONDEBUG();
				}
				JSON.JSON.Serialize("debug/types.json", node, 2);
			}

			if (GUILayout.Button("Dump memory to file"))
			{
				MelroRia.UnityHeapDump.Create();
			}

			if (UnityEngine.Profiling.Profiler.supported)
			{
				if (UnityEngine.Profiling.Profiler.enabled)
				{
					if (GUILayout.Button("Stop profiling"))
					{
						UnityEngine.Profiling.Profiler.enableBinaryLog = false;
						UnityEngine.Profiling.Profiler.enabled = false;
					}
				}
				else if (GUILayout.Button("Start profiling"))
				{
					// Each start writes to a new binary log named after the current timestamp.
					UnityEngine.Profiling.Profiler.logFile = "profile_" + Time.FullTimeStamp();
					UnityEngine.Profiling.Profiler.enableBinaryLog = true;
					UnityEngine.Profiling.Profiler.enabled = true;
				}
			}

			GUILayout.EndVertical();
			GUILayout.EndArea();
			// Shader keywords are updated only when a toggle actually changed, not on every GUI
			// pass.
			if (height != Height || normal != Normal)
			{
				Normal = normal;
				Height = height;
				UpdateShader();
			}
		}
	}
}
