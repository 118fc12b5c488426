/*
 * Shows one changelog at a time. Version strings are listed in a JSON index, and each version's
 * text file is read from disk. On enable it opens the QueuedLog version if the index contains it,
 * otherwise the last entry. The increase and decrease methods step to neighbouring entries,
 * clamped to the index range.
 */
using Welremex.JSON;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class ChangelogMenuManager : MonoBehaviour
{
	private const string ChangelogsIndexFile = "gamedata/changelogs/index.json";

	private const string ChangelogsFileFormat = "gamedata/changelogs/{0}.txt";

	[SerializeField] private Text changelogText;

	private int index;

	private JSONNode versionIndex;

	public static string QueuedLog;

	private void OnEnable()
	{
		versionIndex = JSON.Deserialize(ChangelogsIndexFile, true);

		int initialIndex = versionIndex.ChildCount - 1;

		if (QueuedLog != null)
		{
			for (int i = 0; i < versionIndex.ChildCount; i++)
			{
				if (string.Equals(versionIndex[i].GetAs<string>(), QueuedLog))
				{
					initialIndex = i;
					// Cleared only on a match, so an unknown version stays queued for the next
					// enable.
					QueuedLog    = null;

					break;
				}
			}
		}

		// Resetting to -1 makes SetIndex reload the text even when the chosen index equals the
		// previous one.
		index = -1;
		SetIndex(initialIndex);
	}

	private void SetIndex(int i)
	{
		// At either end the clamp keeps the same index, so the file is not read again.
		i = Mathf.Clamp(i, 0, versionIndex.ChildCount - 1);

		if (i != index)
		{
			index = i;

			string changeLogVersionString  = versionIndex[i].GetAs<string>();
			string newText                 = File.ReadAllText(string.Format(ChangelogsFileFormat, changeLogVersionString));
			changelogText.text             = newText;
		}
	}
	public void IncreaseIndex() { SetIndex(index + 1); }
	public void DecreaseIndex() { SetIndex(index - 1); }
}
