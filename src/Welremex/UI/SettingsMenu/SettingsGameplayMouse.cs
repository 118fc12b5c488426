/*
 * Edits mouse sensitivity, smoothing, axis locks and a developer-keys flag for a settings page. UI
 * callbacks update private fields. Reload copies saved values into those fields and the controls
 * when the page is shown, and Apply writes the fields back to the shared saved variables and
 * serializes them. Sensitivity is stored as the square of the slider position, with a negative
 * sign meaning the axis is inverted. Reload takes the square root of the magnitude to place the
 * slider and reads the invert state from the sign. Nothing is saved until Apply runs.
 */
using System;
using Welremex.UI.SettingsMenu;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplayMouse : MonoBehaviour
    {
        [SerializeField] private Slider uiMouseSensitivityX;
        [SerializeField] private Slider uiMouseSensitivityY;
        [SerializeField] private Toggle uiMouseSensitivityLockAxes;
        [SerializeField] private Toggle uiMouseSensitivityInvertX;
        [SerializeField] private Toggle uiMouseSensitivityInvertY;
        [SerializeField] private Slider uiMouseSmoothingX;
        [SerializeField] private Slider uiMouseSmoothingY;
        [SerializeField] private Toggle uiMouseSmoothingOn;
        [SerializeField] private Toggle uiMouseSmoothingLockAxes;
        [SerializeField] private Toggle DeveloperButtonsToggle;
        
        /// <summary>
        /// Stored sensitivities: the magnitude is the slider position squared, and a negative value
        /// means the axis is inverted.
        /// </summary>
        private float MouseSensitivityX;
        private float MouseSensitivityY;
        private float MouseSmoothingX;
        private float MouseSmoothingY;
        private bool MouseSensitivityLockAxes;
        private bool MouseSmoothingLockAxes;
        private bool MouseSmoothingEnabled;
        private bool DeveloperButtonsEnabled;

        /// <summary>
        /// Showing the page reloads saved values, which discards edits that were never applied;
        /// hiding it leaves the fields as they are.
        /// </summary>
        public void SetActive(bool state)
        {
            if (this.gameObject.activeSelf != state)
                this.gameObject.SetActive(state);
            if (state)
                this.Reload();
        }

        public void SetMouseSensitivityX(float s)
        {
            // Raw slider position, kept so the Y slider can be set to the same position when axes
            // are locked.
            float oldvalue = s;
	        // The sign comes from the currently stored value, not from the slider, so moving the
	        // slider keeps the invert state. With X stored as -0.25, a slider value of 0.7 stores
	        // -0.49.
	        if (MouseSensitivityX < 0f)
		        s = -1f * Mathf.Pow(Math.Abs(s), 2f);
	        else
		        s = Mathf.Pow(Math.Abs(s), 2f);
	        MouseSensitivityX = s;
            // With axes locked, Y is updated here and its slider is moved to X's raw position,
            // because sliders show the square root of the stored value.
            if (MouseSensitivityLockAxes)
            {
                SetMouseSensitivityY(s);
                uiMouseSensitivityY.value = oldvalue;
            }
        }
        public void SetMouseSensitivityY(float s)
        {
	        // Same squaring as X, keeping the sign of the stored Y value so its invert state
	        // survives slider moves.
	        if (MouseSensitivityY < 0f)
		        s = -1f * Mathf.Pow(Math.Abs(s), 2f);
	        else
		        s = Mathf.Pow(Math.Abs(s), 2f);
	        MouseSensitivityY = s;
        }

        public void SetMouseSmoothingX(float v)
        {
	        MouseSmoothingX = v;
            // A locked smoothing axis copies X into both the Y field and the Y slider. Unlike
            // sensitivity, smoothing is stored unscaled.
            if (MouseSmoothingLockAxes)
            {
                MouseSmoothingY = v;
                uiMouseSmoothingY.value = v;
            }
        }
        public void SetMouseSmoothingY(float v)
        {
            MouseSmoothingY = v;
        }
        public void SetMouseSmoothingOn(bool val)
        {
            MouseSmoothingEnabled = val;
            uiMouseSmoothingX.interactable = MouseSmoothingEnabled;
            // Y is editable only when smoothing is on and not locked, because a locked Y follows
            // X.
            uiMouseSmoothingY.interactable = (MouseSmoothingEnabled && !MouseSmoothingLockAxes);
        }
        public void SetMouseSmoothingLockAxes(bool val)
        {
            MouseSmoothingLockAxes = val;
            uiMouseSmoothingY.interactable = (MouseSmoothingEnabled && !MouseSmoothingLockAxes);
        }
        public void SetMouseSensitivityLockAxes(bool val)
        {
            MouseSensitivityLockAxes = val;
            // The Y slider is disabled while locked, since X drives it.
            uiMouseSensitivityY.interactable = !val;
        }
        
        public void SetDeveloperButtonsEnabled(bool val)
        {
            DeveloperButtonsEnabled = val;
        }
        
        public void SetMouseInvertX(bool val)
        {
	        // Only the sign changes and the magnitude is kept, so 0.49 becomes -0.49 and back
	        // again. Repeating the same toggle value changes nothing.
	        if (val)
		        MouseSensitivityX = Math.Abs(MouseSensitivityX) * -1f;
	        else
		        MouseSensitivityX = Math.Abs(MouseSensitivityX);
        }
        public void SetMouseInvertY(bool val)
        {
	        if (val)
		        MouseSensitivityY = Math.Abs(MouseSensitivityY) * -1f;
	        else
		        MouseSensitivityY = Math.Abs(MouseSensitivityY);
        }

        /// <summary>
        /// Writes into the shared object from SavedVariables.Get and persists it with Serialize.
        /// The fields must first be loaded through Reload; otherwise their zero and false defaults
        /// are written.
        /// </summary>
        public void Apply()
        {
	        SavedVariables.Variables variables = SavedVariables.Get;
            Log.Write("Apply {0}", MouseSensitivityY);
	        variables.MouseSensitivityX = MouseSensitivityX;
	        variables.MouseSensitivityY = MouseSensitivityY;
	        variables.MouseSmoothingOn = MouseSmoothingEnabled;
	        variables.MouseSmoothingX = MouseSmoothingX;
	        variables.MouseSmoothingY = MouseSmoothingY;
            variables.MouseSensitivityLockAxes = MouseSensitivityLockAxes;
            variables.MouseSmoothingLockAxes = MouseSmoothingLockAxes;
            variables.EnableAdvancedFunctionKeys = DeveloperButtonsEnabled;
	        variables.Serialize();
        }

        private void Reload()
        {
	        SavedVariables.Variables variables = SavedVariables.Reload();
	        this.MouseSensitivityX = variables.MouseSensitivityX;
	        this.MouseSensitivityY = variables.MouseSensitivityY;
	        this.MouseSmoothingX = variables.MouseSmoothingX;
	        this.MouseSmoothingY = variables.MouseSmoothingY;
	        this.MouseSmoothingEnabled = variables.MouseSmoothingOn;
	        this.MouseSensitivityLockAxes = variables.MouseSensitivityLockAxes;
	        this.MouseSmoothingLockAxes = variables.MouseSmoothingLockAxes;
	        this.DeveloperButtonsEnabled = variables.EnableAdvancedFunctionKeys;
	        // The slider position is the square root of the stored magnitude. A stored -0.49 gives
	        // 0.7, and the invert toggle below turns on because the value is negative.
	        this.uiMouseSensitivityX.value = Mathf.Pow(Math.Abs(this.MouseSensitivityX), 0.5f);
	        this.uiMouseSensitivityY.value = Mathf.Pow(Math.Abs(this.MouseSensitivityY), 0.5f);
            this.uiMouseSensitivityLockAxes.isOn = this.MouseSensitivityLockAxes;
            this.uiMouseSensitivityInvertX.isOn = this.MouseSensitivityX < 0f;
            this.uiMouseSensitivityInvertY.isOn = this.MouseSensitivityY < 0f;
	        // Interactable states are computed the same way as in the setters, so the controls
	        // match the loaded locks.
	        this.uiMouseSensitivityY.interactable = !this.MouseSensitivityLockAxes;
	        this.uiMouseSmoothingX.value = this.MouseSmoothingX;
	        this.uiMouseSmoothingY.value = this.MouseSmoothingY;
            this.uiMouseSmoothingOn.isOn = this.MouseSmoothingEnabled;
            this.uiMouseSmoothingLockAxes.isOn = this.MouseSmoothingLockAxes;
	        this.uiMouseSmoothingX.interactable = this.MouseSmoothingEnabled;
	        this.uiMouseSmoothingY.interactable = (this.MouseSmoothingEnabled && !MouseSmoothingLockAxes);
            // The smoothing lock toggle is usable only while smoothing is on.
            this.uiMouseSmoothingLockAxes.interactable = MouseSmoothingEnabled;
            DeveloperButtonsToggle.isOn = DeveloperButtonsEnabled;
        }
    }
}
