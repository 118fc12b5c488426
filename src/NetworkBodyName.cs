/*
 * Shows a name above a body on a child world-space canvas; the component that AttachTo adds turns
 * the label to face the main camera each frame.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// The name shown above another player's body, turned towards the camera each frame.
/// </summary>
public class NetworkBodyName : MonoBehaviour
{
    private const float HeightAboveBody = 1.2f;

    public static void AttachTo(GameObject body, string name)
    {
        GameObject label = new GameObject("NetworkBodyName", typeof(RectTransform));
        label.transform.SetParent(body.transform, false);
        label.transform.localPosition = new Vector3(0f, HeightAboveBody, 0f);
        // Shrinks the canvas so that its text units become hundredths of world units.
        label.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
        label.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        TextMeshProUGUI text = label.AddComponent<TextMeshProUGUI>();
        text.text = name;
        label.AddComponent<NetworkBodyName>();
    }

    private void LateUpdate()
    {
        Camera camera = Camera.main;
        if (camera != null)
        {
            // Copying the camera's rotation keeps the text parallel to the screen, whichever way
            // the body faces.
            transform.rotation = camera.transform.rotation;
        }
    }
}
