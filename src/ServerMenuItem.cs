/*
 * Displays one entry of the multiplayer server list. The current selection is held by the
 * MultiplayerMenu instance, so hover colours are applied only to entries that are not selected. A
 * click moves the highlight from the previous selection to this entry. SetData replaces the shown
 * server item and AddData merges new data into it; both refresh the text and icons. Entries whose
 * ping did not succeed show placeholders instead of numbers.
 */
using Welremex.UI.Localization;
using Shared.Options;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ServerMenuItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
	/// <summary>
	/// The default colour is fully transparent, so unselected and unhovered entries show no
	/// background.
	/// </summary>
	private static Color ColorDefault = new Color(1f, 1f, 1f, 0f);
	private static Color ColorHover = new Color(77f / 255f, 57f / 255f, 48f / 255f, 1f);
	private static Color ColorSelected = new Color(60f / 255f, 33f / 255f, 21f / 255f, 1f);

	[SerializeField]
	private GameObject passwordIcon;
	[SerializeField]
	private GameObject moddedIcon;
	[SerializeField]
	private Text serverPing;
	[SerializeField]
	private Text serverPlayers;
	[SerializeField]
	private Text serverVersion;
	[SerializeField]
	private Text serverName;

	private Image img;
	public MultiplayerMenu.GameServerItem ServerItem;

	private void Start()
	{
		// img is assigned only here, so the pointer handlers rely on Start having run before any
		// pointer event.
		img = GetComponent<Image>();
		img.color = ColorDefault;
	}

	public void AddData(MultiplayerMenu.GameServerItem item)
	{
		// The merge is done by the existing ServerItem, so SetData must have been called first to
		// supply one.
		ServerItem.AddData(item);
		OnChangedItem();
	}

	public void SetData(MultiplayerMenu.GameServerItem item)
	{
		ServerItem = item;
		OnChangedItem();
	}

	private void OnChangedItem()
	{
		serverName.text = ServerItem.ServerName;
		// Players, ping and version are shown only after a successful ping. Otherwise both icons
		// are hidden and each value reads "???".
		if (ServerItem.SuccesfullPing)
		{
			passwordIcon.SetActive(ServerItem.HasPassword);
			moddedIcon.SetActive(ServerItem.IsMarkedModded);
			serverPing.text = ServerItem.PingMS.ToString();
			serverPlayers.text = ServerItem.PlayersConnected.ToString() + " / " + ServerItem.PlayersMax.ToString();
			serverVersion.text = ServerItem.ServerVersion.ToString();
		}
		else
		{
			passwordIcon.SetActive(false);
			moddedIcon.SetActive(false);
			serverPing.text = "???";
			serverPlayers.text = "???";
			serverVersion.text = "???";
		}
	}

	public void OnPointerEnter(PointerEventData data)
	{
		if (MultiplayerMenu.Instance.GetSelected() != this)
			img.color = ColorHover;
	}

	public void OnPointerExit(PointerEventData data)
	{
		if (MultiplayerMenu.Instance.GetSelected() != this)
			img.color = ColorDefault;
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		// Clicking the entry that is already selected does nothing. Otherwise the old selection's
		// background is cleared before this entry is recorded as selected.
		if (MultiplayerMenu.Instance.GetSelected() == this)
			return;
		else if (MultiplayerMenu.Instance.GetSelected() != null)
			MultiplayerMenu.Instance.GetSelected().img.color = ColorDefault;
		img.color = ColorSelected;
		MultiplayerMenu.Instance.SetSelected(this);
	}
}
