/*
 * Drives a camera's mouse look, and Start stores the component as a static instance so the static
 * toggles and SetRotation can change it. In Free mode each Update adds mouse deltas, optionally
 * smoothed, into absolute yaw and pitch angles and rebuilds the local rotation on top of
 * targetDirection. In FixedPoint mode the parent is moved to a set distance from a raycast-chosen
 * point, and the camera looks at that point. Nothing happens while the cursor is unlocked.
 */
using UnityEngine;
public class SmoothMouseLook : MonoBehaviour
{
    /// <summary>
    /// Only y is used below: 176 limits pitch to ±88 degrees, and 360 or more turns the clamp off.
    /// </summary>
    public Vector2 clampInDegrees = new Vector2(360, 176);
    public bool lockCursor;
    /// <summary>
    /// Accumulated yaw (x) and pitch (y) in degrees, applied relative to targetDirection.
    /// </summary>
    private Vector2 _mouseAbsolute;
    /// <summary>
    /// Smoothed per-frame mouse delta that is carried between frames.
    /// </summary>
    private Vector2 _smoothMouse;
    private bool defaultSmoothness = true;
    private Quaternion targetDirection;

    /// <summary>
    /// Both toggles need a live instance and advanced function keys to be enabled.
    /// </summary>
    public static void ToggleFocusPoint()
    {
        if (instance == null || !SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
            return;
        if (instance.focusState == FocusState.FixedPoint)
        {
            instance.focusState = FocusState.Free;
            // The angles are zeroed and the current rotation becomes the new base, so the camera
            // does not jump when orbiting stops.
            instance._mouseAbsolute = Vector2.zero;
            instance._smoothMouse = Vector2.zero;
            instance.targetDirection = instance.transform.localRotation;
        }
        else
        {
            VoxelPhysics.RayHit hit;
            if(PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Bidirectional, 300, out hit))
            {
                instance.focusState = FocusState.FixedPoint;
                // The hit point is stored in real coordinates, so it stays correct when the
                // floating origin moves.
                instance.focusPoint = FloatingOrigin.FakeToReal(PlayerBody.PositionFake + PlayerBody.Forward * hit.GetDistance());
                instance.focusDistance = hit.GetDistance();
            }
        }
    }

    public static void ToggleSpecialSmoothing()
    {
        if (instance == null || !SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
            return;
        instance.defaultSmoothness = !instance.defaultSmoothness;
    }

    public static void SetRotation(Quaternion rot)
    {
        if (instance != null)
        {
            var xyz = rot.eulerAngles;
            instance._mouseAbsolute.x = xyz.y;
            // eulerAngles.x is in 0..360: looking 10 degrees up gives 350, stored as pitch 10;
            // looking 30 degrees down gives 30, stored as -30.
            instance._mouseAbsolute.y = xyz.x >= 180 ? 360 - xyz.x : -xyz.x;
            // The base becomes identity because the absolute angles now carry the whole rotation;
            // clearing the smoothed delta stops leftover motion.
            instance.targetDirection = Quaternion.identity;
            instance._smoothMouse = Vector2.zero;
        }
    }

    void Start()
    {
        instance = this;
        CursorWrapper.Lock();
        targetDirection = transform.localRotation;

        // Freezing rigidbody rotation keeps physics from turning the camera.
        if (GetComponent<Rigidbody>())
            GetComponent<Rigidbody>().freezeRotation = true;
    }

    private enum FocusState
    {
        Free,
        FixedPoint
    }
    private FocusState focusState = FocusState.Free;
    private Vector3 focusPoint;
    private float focusDistance;

    private static SmoothMouseLook instance;

    void Update()
    {
        if (CursorWrapper.IsLocked)
        {
            switch (focusState)
            {
                case FocusState.FixedPoint:
                    if(InputManager.GetKeyState(Shared.EInputKey.MoveForward) && focusDistance > Time.deltaTime * 5f)
                    {
                        // W and S move closer or further at 5 units per second; the distance is
                        // kept above zero.
                        focusDistance -= Time.deltaTime * 5f;
                    }
                    if(InputManager.GetKeyState(Shared.EInputKey.MoveBack))
                    {
                        focusDistance += Time.deltaTime * 5f;
                    }
                    // The point is converted back to the current fake space every frame. The
                    // parent is then placed focusDistance away along its present direction from
                    // the point.
                    Vector3 fake = FloatingOrigin.RealToFake(focusPoint);
                    Vector3 diff = (transform.parent.position - fake);
                    diff = diff.normalized * focusDistance;
                    transform.parent.position = fake + diff;
                    transform.LookAt(fake);
                break;
                default:
                    Vector2 sensitivity;
                    Vector2 smoothing;
                    bool enableSmoothing;
                    if (defaultSmoothness)
                    {
                        var var = SavedVariables.Get;
                        sensitivity = new Vector2(var.MouseSensitivityX, var.MouseSensitivityY);
                        smoothing = new Vector2(var.MouseSmoothingX, var.MouseSmoothingY);
                        enableSmoothing = var.MouseSmoothingOn;
                    }
                    else
                    {
                        // The special settings always smooth, whatever the saved smoothing option
                        // says.
                        enableSmoothing = true;
                        var mouse = GameManager.Instance.ClientSettings.MouseLook;
                        sensitivity = new Vector2(mouse.SpecialSensitivityX, mouse.SpecialSensitivityY);
                        smoothing = new Vector2(mouse.SpecialSmoothingX, mouse.SpecialSmoothingY);
                    }

                    Quaternion target = targetDirection;
                    Vector2 rawMouseInput = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
                    if (enableSmoothing)
                    {
                        rawMouseInput = Vector2.Scale(rawMouseInput, sensitivity);
                        // The lerp factor is deltaTime divided by smoothing: at 60 fps with
                        // smoothing 0.1, the delta moves about a sixth of the way each frame.
                        // Mathf.Lerp clamps the factor to 1, so a smoothing value smaller than the
                        // frame time means no smoothing.
                        _smoothMouse.x = Mathf.Lerp(_smoothMouse.x, rawMouseInput.x, Time.deltaTime / smoothing.x);
                        _smoothMouse.y = Mathf.Lerp(_smoothMouse.y, rawMouseInput.y, Time.deltaTime / smoothing.y);
                        
                        _mouseAbsolute += _smoothMouse;
                    }
                    else
                    {
                        _mouseAbsolute += Vector2.Scale(rawMouseInput, sensitivity);
                    }


                    if (clampInDegrees.y < 360)
                        _mouseAbsolute.y = Mathf.Clamp(_mouseAbsolute.y, -clampInDegrees.y * 0.5f, clampInDegrees.y * 0.5f);

                    // Pitch is applied about the base rotation's right axis, and it is negated so
                    // that positive mouse Y tilts the view upward.
                    Quaternion yRotation = Quaternion.AngleAxis(-_mouseAbsolute.y, (target * Vector3.right));
                    transform.localRotation = yRotation * target;

                    //Rotate the camera in the x direction
                    Quaternion xRotation = Quaternion.AngleAxis(_mouseAbsolute.x, transform.InverseTransformDirection(Vector3.up));
                    // The yaw axis is world up converted into the camera's local space, so
                    // multiplying on the right turns the view around world vertical whatever the
                    // pitch.
                    transform.localRotation *= xRotation;
                break;
            }
        }
    }
}
