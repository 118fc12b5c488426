/*
 * Edits the host settings for the world that is queued to start. Reload must run first, because it
 * picks the target world's name and fills SettingsHost from saved per-world settings or fresh
 * defaults. It then mirrors SettingsHost into the input fields, and the setters write user edits
 * back into that same object.
 */
using Welremex;
using Shared.Options;
using UnityEngine;
using UnityEngine.UI;

public class HostingSettingsBehaviour : MonoBehaviour
{
	//Set on Reload
	public HostingSettingsData SettingsHost;
	public InputField serverName;
	public InputField serverPort;
	public InputField serverPassword;

	public void Reload()
	{
		// The world name is taken from queued load options first, then new-world options, then
		// workshop options.
		string worldName = GameManager.QueuedLoadOptions?.WorldName ?? GameManager.QueuedNewOptions?.WorldName ?? GameManager.QueuedWorkshopOptions?.WorldName;
		SavedVariables.SavedHostingCollection savedWorldSettings = SavedVariables.Get.SavedHostingSettings;
		if (savedWorldSettings?.Worlds?.ContainsKey(worldName) == true)
		{
			SettingsHost = savedWorldSettings.Worlds[worldName];
		}
		else
		{
			// Deserializing an empty JSON object gives a settings object with the type's default
			// values; only the network type and name are then overridden.
			SettingsHost = JSONHelper.DeserializeFromString<HostingSettingsData>("{}");
			SettingsHost.NetworkType = EServerNetworkType.SteamListen;
			// This produces names such as "Co-op 4821"; the number is drawn from 0 to 9999.
			SettingsHost.ServerName = string.Format("Co-op {0}", UnityEngine.Random.Range(0, 10000));
		}

		serverPassword.text = SettingsHost.ServerPassword;
		serverName.text = SettingsHost.ServerName;
		serverPort.text = SettingsHost.ServerGamePort.ToString();
	}

	public void SetPassword(string val)
	{
		SettingsHost.ServerPassword = val;
	}

	public void SetServerName(string val)
	{
		SettingsHost.ServerName = val;
	}

	public void SetPort(string portStr)
	{
		int checkPort;
		// Only ports 1024 to 65534 are accepted. Input such as "80" or "abc" leaves the port
		// unchanged and restores the field text.
		if (int.TryParse(portStr, out checkPort) && checkPort > 1023 && checkPort < 65535)
			SettingsHost.ServerGamePort = (ushort)checkPort;
		else
			serverPort.text = SettingsHost.ServerGamePort.ToString();
	}
}
