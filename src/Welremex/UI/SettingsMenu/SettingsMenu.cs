/*
 * Shows one of four settings pages by index (0 video, 1 audio, 2 gameplay, 3 language) and hides
 * the rest; an index outside 0 to 3 hides all four.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsMenu : MonoBehaviour
    {
        [SerializeField] private SettingsVideo videoMenu;
        [SerializeField] private SettingsAudio audioMenu;
        [SerializeField] private SettingsGameplay gameplayMenu;
        [SerializeField] private SettingsLanguage languageMenu;


        public void SetSubMenuIndex(int index)
        {
            this.videoMenu.SetActive(index == 0);
            this.audioMenu.SetActive(index == 1);
            this.gameplayMenu.SetActive(index == 2);
            this.languageMenu.SetActive(index == 3);
        }
    }
}
