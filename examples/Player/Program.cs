// The start: does the Unity player's part on the stand-in engine, and no more. It builds the object
// of the first scene that holds GameManager, with a blank placeholder for each asset the editor
// assigns (the art is not part of this project), runs the frame loop until Application.Quit or the
// number of frames given with --frames N, then quits as the player does.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Welremex.UI;
using Welremex.UI.Localization;

public static class Program
{
    public static int Main(string[] args)
    {
        int index = Array.IndexOf(args, "--frames");
        int frames = index >= 0 ? int.Parse(args[index + 1]) : int.MaxValue;

        CreateGameManager();
        int ran = Engine.Run(frames);
        // Run quits by itself when Application.Quit was called; at the frame limit the player is
        // closed here, which sends OnApplicationQuit (GameManager runs the quit hooks).
        if (ran == frames)
        {
            Engine.Quit();
        }
        System.Console.WriteLine("Ran {0} frames", ran);
        return 0;
    }

    /// <summary>
    /// The scene's fields are set while the object is inactive, so Awake sees them as after a
    /// scene load; Start runs on the first frame.
    /// </summary>
    static void CreateGameManager()
    {
        GameObject root = new GameObject("GameManager");
        root.SetActive(false);
        GameManager manager = root.AddComponent<GameManager>();
        root.AddComponent<Locale>();
        Child(root, "EventSystem").AddComponent<ImprovedInputModule>();

        DevConsole console = manager.Console = root.AddComponent<DevConsole>();
        console.ConsoleCanvas = Child(root, "ConsoleCanvas").AddComponent<Canvas>();
        GameObject scroll = Child(console.ConsoleCanvas.gameObject, "Scroll");
        ScrollRect scrollRect = scroll.AddComponent<ScrollRect>();
        scrollRect.viewport = (RectTransform)Child(scroll, "Viewport").transform;
        scrollRect.content = (RectTransform)Child(scrollRect.viewport.gameObject, "Content").transform;
        console.TextParent = scroll.AddComponent<PooledScrollRectText>();
        console.TextParent.Prototype = Child(scroll, "Line");
        console.TextParent.Prototype.AddComponent<TextMeshProUGUI>();
        console.TextParent.Prototype.SetActive(false);
        manager.VersionText = Child(root, "VersionText").AddComponent<TextMeshProUGUI>();

        manager.LightShaderClose = Shader.Find("LightClose");
        manager.LightShaderFar = Shader.Find("LightFar");
        manager.LightMesh = new Mesh { name = "Light" };
        manager.RotationMesh = new Mesh { name = "Rotation" };
        manager.UnitySphere = new Mesh { name = "Sphere" };
        manager.UnityCube = new Mesh { name = "Cube" };
        manager.Crosshair = new Texture2D(1, 1) { name = "Crosshair" };
        manager.LastMadeMaterial = new List<Material>();
        manager.NorseShadowingMaterial = Blank("NorseShadowing");
        manager.AreaRenderingStandard = Blank("AreaRenderingStandard");
        manager.AreaRenderingTransparent = Blank("AreaRenderingTransparent");
        manager.PBSSimpleStandard = Blank("PBSSimpleStandard");
        manager.PBSSimpleTransparent = Blank("PBSSimpleTransparent");
        manager.BannerRenderingMaterial = Blank("BannerRendering");
        manager.AreaHighlightMaterial = Blank("AreaHighlight");
        manager.UIDefault = Blank("UIDefault");
        manager.UIGrayScale = Blank("UIGrayScale");
        manager.NPCIndicator = Blank("NPCIndicator");
        manager.AverageSansFont = new Font("AverageSans");
        manager.DidactGothicFont = new Font("DidactGothic");
        manager.NorseFont = new Font("Norse");

        root.SetActive(true);
    }

    static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    static Material Blank(string name)
    {
        return new Material(Shader.Find(name)) { name = name };
    }
}
