/*
 * Builds a resolution dropdown from the resolutions the screen reports merged with a fixed list of
 * common sizes. It keeps only sizes that are at least 1024x720 and fit the main display. The
 * dropdown accepts input only while fullscreen: Update switches interactability when the
 * fullscreen flag changes and reapplies the selected entry on entering fullscreen. SetIndex turns
 * a dropdown index into a stored resolution through the list RemakeList builds, so the options and
 * that list must stay in step.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using NetworkUI;
using System.Collections.Generic;
using System.Linq;

namespace Welremex.UI.SettingsMenu
{
	public class VideoResolution : MonoBehaviour
	{
		void Start()
		{
			RemakeList();
		}
		private void Update()
		{
			// This acts only when interactability and fullscreen disagree, so the resolution is
			// reapplied once per switch into fullscreen rather than every frame.
			if(this.GetComponent<Dropdown>().interactable != SettingsVideo.FullScreen)
			{
				if(SettingsVideo.FullScreen)
				{
					SetIndex(this.GetComponent<Dropdown>().value);
				}
				this.GetComponent<Dropdown>().interactable = SettingsVideo.FullScreen;
			}
		}

		/// <summary>
		/// This list runs parallel to the dropdown options: entry i is the resolution shown at
		/// option i.
		/// </summary>
		private readonly List<Vector2Int> supportedResolutions = new List<Vector2Int>();

		/// <summary>
		/// These are extra candidate sizes merged with the reported ones. RemakeList filters out
		/// any that exceed the display or fall below the minimum.
		/// </summary>
		private static readonly List<Vector2Int> additionalResolutions = new List<Vector2Int>()
		{
			new Vector2Int(10240, 4320),
			new Vector2Int(8192, 4608),
			new Vector2Int(8192, 8192),
			new Vector2Int(7680, 4800),
			new Vector2Int(7680, 4320),
			new Vector2Int(6400, 4800),
			new Vector2Int(6400, 4096),
			new Vector2Int(5120, 4096),
			new Vector2Int(5120, 3200),
			new Vector2Int(5120, 2880),
			new Vector2Int(5120, 2160),
			new Vector2Int(4500, 3200),
			new Vector2Int(4096, 3072),
			new Vector2Int(4096, 2304),
			new Vector2Int(3840, 2400),
			new Vector2Int(3840, 2160),
			new Vector2Int(3440, 1440),
			new Vector2Int(3200, 2400),
			new Vector2Int(3200, 2048),
			new Vector2Int(3200, 1800),
			new Vector2Int(2880, 1800),
			new Vector2Int(2880,  900),
			new Vector2Int(2800, 2100),
			new Vector2Int(2736, 1824),
			new Vector2Int(2732, 2048),
			new Vector2Int(2560, 2048),
			new Vector2Int(2560, 1920),
			new Vector2Int(2560, 1800),
			new Vector2Int(2560, 1700),
			new Vector2Int(2560, 1600),
			new Vector2Int(2560, 1440),
			new Vector2Int(2560, 1080),
			new Vector2Int(2538, 1080),
			new Vector2Int(2304, 1728),
			new Vector2Int(2304, 1440),
			new Vector2Int(2160, 1440),
			new Vector2Int(2048, 1536),
			new Vector2Int(2048, 1280),
			new Vector2Int(2048, 1152),
			new Vector2Int(1920, 1440),
			new Vector2Int(1920, 1400),
			new Vector2Int(1920, 1280),
			new Vector2Int(1920, 1200),
			new Vector2Int(1920, 1080),
			new Vector2Int(1856, 1392),
			new Vector2Int(1800, 1440),
			new Vector2Int(1792, 1344),
			new Vector2Int(1776, 1000),
			new Vector2Int(1768,  992),
			new Vector2Int(1680, 1050),
			new Vector2Int(1600, 1280),
			new Vector2Int(1600, 1200),
			new Vector2Int(1600, 1024),
			new Vector2Int(1600,  900),
			new Vector2Int(1600,  768),
			new Vector2Int(1440, 1080),
			new Vector2Int(1440, 1024),
			new Vector2Int(1440,  960),
			new Vector2Int(1440,  900),
			new Vector2Int(1400, 1050),
			new Vector2Int(1366,  768),
			new Vector2Int(1334,  750),
			new Vector2Int(1280, 1024),
			new Vector2Int(1280,  960),
			new Vector2Int(1280,  854),
			new Vector2Int(1280,  800),
			new Vector2Int(1280,  768),
			new Vector2Int(1280,  720),
			new Vector2Int(1152,  900),
			new Vector2Int(1152,  864),
			new Vector2Int(1152,  768),
			new Vector2Int(1152,  720),
			new Vector2Int(1024,  768)
		};

		private void RemakeList()
		{
			//Check the screen resolution.
			supportedResolutions.Clear();
			int indexCurrent = -1;

			// The HashSet removes duplicates, so a 1920x1080 reported by the screen and also
			// listed above appears once.
			List<Vector2Int> distinctResolutions	= new HashSet<Vector2Int>(
				Screen.resolutions
					.Select(res => new Vector2Int(res.width, res.height))
					.Concat(additionalResolutions)
				).ToList();
			// The second OrderByDescending re-sorts the whole list by width. LINQ ordering is
			// stable, so the earlier height order survives as a tie-break, and 1920x1200 comes
			// before 1920x1080.
			List<Vector2Int> sorted	= distinctResolutions
									.OrderByDescending(res => res.y)
									.OrderByDescending(res => res.x)
									.ToList();

			for (int i = 0; i < sorted.Count; i++)
			{
				Vector2Int res = sorted[i];

				// This keeps sizes from 1024x720 up to the main display's size, so a reported
				// 800x600 is dropped and so is 2560x1440 on a 1920x1080 display.
				if(res.x < 1024 || res.x > Display.main.systemWidth || res.y < 720 || res.y > Display.main.systemHeight)
				{
					continue;
				}

				// Records the first kept entry equal to the current window size; if none matches,
				// indexCurrent stays -1.
				if(res.x == Screen.width && res.y == Screen.height && indexCurrent == -1)
				{
					indexCurrent = supportedResolutions.Count;
				}

				supportedResolutions.Add(res);
			}

			List<Dropdown.OptionData> data = new List<Dropdown.OptionData>(supportedResolutions.Count);
			for (int i = 0; i < supportedResolutions.Count; i++)
			{
				Vector2Int res = supportedResolutions[i];
				data.Add(new Dropdown.OptionData(string.Format("{0}x{1}", res.x, res.y)));
			}
			GetComponent<Dropdown>().options = data;

			this.GetComponent<Dropdown>().value = indexCurrent;
		}

		/// <summary>
		/// newIndex must fall within supportedResolutions. It is a position in the filtered, sorted
		/// list, not in Screen.resolutions.
		/// </summary>
		public void SetIndex(int newIndex)
		{
			SettingsVideo.ScreenResolution = supportedResolutions[newIndex];
		}
	}
}
