using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Welremex;

/// <summary>
/// Loads and unloads the game's scenes, each named after its EScene member, always additively so
/// the object holding GameManager stays. One change at a time: while a scene is loading or
/// unloading, the Try helpers and SwapScenes refuse, unless an unload is forced.
/// </summary>
public static class GameSceneManager
{
	public enum EScene
	{
		SplashScreens,
		MainMenu,
		MainMenuSettings,
		MainMenuInfo,
		ConnectingScreen,
		FirstPerson,
		EscapeMenu
	}

	public static readonly EScene[] SCENES_TO_CLEAR_TO_MAIN = { EScene.EscapeMenu, EScene.FirstPerson, EScene.ConnectingScreen, EScene.MainMenuSettings, EScene.MainMenuInfo, EScene.MainMenu, EScene.SplashScreens };
	public static readonly EScene[] SCENES_TO_LOAD_TO_MAIN = { EScene.MainMenu };
	public static readonly EScene[] SCENES_TO_CLEAR_TO_CONNECTING = { EScene.EscapeMenu, EScene.FirstPerson, EScene.MainMenuSettings, EScene.MainMenuInfo, EScene.MainMenu, EScene.SplashScreens };
	public static readonly EScene[] SCENES_TO_LOAD_TO_CONNECTING = { EScene.ConnectingScreen };

	private static readonly EScene[] AllScenes = (EScene[])Enum.GetValues(typeof(EScene));

	private static int pendingOperations;

	public static bool IsConnectingScreen => IsLoaded(EScene.ConnectingScreen);

	public static bool IsSplashOrMainMenu => IsLoaded(EScene.SplashScreens) || IsLoaded(EScene.MainMenu);

	public static bool IsMainMenuLoaded => IsLoaded(EScene.MainMenu);

	public static bool IsFirstPersonSceneLoaded => IsLoaded(EScene.FirstPerson);

	public static bool IsFirstPersonSceneEscapeMenu => IsLoaded(EScene.EscapeMenu);

	private static bool IsLoaded(EScene scene)
	{
		return SceneManager.GetSceneByName(scene.ToString()).isLoaded;
	}

	/// <summary>
	/// Loads the scene; with replace, the other loaded game scenes are unloaded once it has loaded,
	/// and the callback runs after that. Refused while another change runs or if it is loaded.
	/// </summary>
	public static bool TryLoadSceneHelper(EScene scene, Action<AsyncOperation> callback = null, bool replace = false)
	{
		if (pendingOperations > 0 || IsLoaded(scene))
		{
			Log.WriteWarning("Can't load scene {0} now", scene);
			return false;
		}
		Start(scene, true, op =>
		{
			if (replace)
			{
				Run(Array.FindAll(AllScenes, other => other != scene), false, () => callback?.Invoke(op));
			}
			else
			{
				callback?.Invoke(op);
			}
		});
		return true;
	}

	/// <summary>
	/// Unloads the scene if it is loaded; forced, it does so even while another change runs.
	/// </summary>
	public static bool TryUnloadSceneHelper(EScene scene, Action<AsyncOperation> callback = null, bool force = false)
	{
		if ((pendingOperations > 0 && !force) || !IsLoaded(scene))
		{
			return false;
		}
		Start(scene, false, callback);
		return true;
	}

	/// <summary>
	/// Unloads the loaded scenes of clear, then loads those of load that are not loaded, then calls
	/// onDone. Refused while another change runs.
	/// </summary>
	public static bool SwapScenes(EScene[] clear, EScene[] load, Action onDone = null)
	{
		if (pendingOperations > 0)
		{
			Log.WriteWarning("Can't swap scenes while a scene is loading");
			return false;
		}
		Run(clear, false, () => Run(load, true, onDone));
		return true;
	}

	/// <summary>
	/// Loads or unloads each scene of the list that is not in that state yet, then calls done once
	/// all of them completed.
	/// </summary>
	private static void Run(EScene[] scenes, bool load, Action done)
	{
		int remaining = 1;
		Action step = () =>
		{
			if (--remaining == 0)
			{
				done?.Invoke();
			}
		};
		foreach (EScene scene in scenes)
		{
			if (IsLoaded(scene) != load)
			{
				remaining++;
				Start(scene, load, op => step());
			}
		}
		step();
	}

	private static void Start(EScene scene, bool load, Action<AsyncOperation> callback)
	{
		pendingOperations++;
		AsyncOperation operation = load
			? SceneManager.LoadSceneAsync(scene.ToString(), LoadSceneMode.Additive)
			: SceneManager.UnloadSceneAsync(scene.ToString());
		operation.completed += op =>
		{
			pendingOperations--;
			callback?.Invoke(op);
		};
	}
}
