using UnityEngine;

/// <summary>
/// The main menu's info scene: an overview and pages (the changelog among them), one shown at a
/// time.
/// </summary>
public class InfoMenuManager : MonoBehaviour
{
	/// <summary>
	/// The page the info menu opens on when it next starts; -1 opens the overview.
	/// </summary>
	public static int QueuedOpen = -1;

	private static InfoMenuManager instance;

	[SerializeField] private GameObject overview;
	[SerializeField] private GameObject[] pages;

	private int openPage = -1;

	private void Start()
	{
		instance = this;
		SetPage(QueuedOpen);
		QueuedOpen = -1;
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	/// <summary>
	/// Shows the page of that index, or the overview for -1 (button target).
	/// </summary>
	public void SetPage(int page)
	{
		openPage = page;
		overview.SetActive(page < 0);
		for (int i = 0; i < pages.Length; i++)
		{
			pages[i].SetActive(i == page);
		}
	}

	/// <summary>
	/// Escape on a page goes back to the overview and is consumed; on the overview it is not, so
	/// the info menu closes.
	/// </summary>
	public static bool TryConsumeEscape()
	{
		if (instance == null || instance.openPage < 0)
		{
			return false;
		}
		instance.SetPage(-1);
		return true;
	}
}
