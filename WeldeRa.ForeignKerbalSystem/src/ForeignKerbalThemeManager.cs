/*
 * Draws a draggable window on the main menu with two buttons that set the theme through
 * Localizer.CurrentTheme and a third button that hides the window. OnGUI calls GUILayout.Window
 * each frame, which runs DrawWindow and returns the rectangle after any drag, and storing that
 * result back in windowRect keeps the position from one frame to the next.
 */
using UnityEngine;

namespace WeldeRa.ForeignKerbalSystem
{
    /// <summary>
    /// Shows the theme configuration UI on the main menu.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public class ForeignKerbalThemeManager : MonoBehaviour
    {
        private Rect windowRect = new Rect(20, 20, 260, 140);
        /// <summary>
        /// Only the hide button clears this. The addon is declared with once set to false, so a new
        /// instance with this flag true is created each time the main menu loads, and the window
        /// shows again.
        /// </summary>
        private bool showMenu = true;

        public void OnGUI()
        {
            if (showMenu)
            {
                GUI.skin = HighLogic.Skin;
                windowRect = GUILayout.Window(GetInstanceID(), windowRect, DrawWindow, Localizer.MenuWindowTitle);
            }
        }

        private void DrawWindow(int windowID)
        {
            GUILayout.BeginVertical();

            // Localized static label text
            GUILayout.Label(Localizer.MenuCurrentThemeLabel);
            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localizer.MenuBtnFriendly))
            {
                Localizer.CurrentTheme = SystemTheme.Friendly;
            }
            if (GUILayout.Button(Localizer.MenuBtnSpecial))
            {
                Localizer.CurrentTheme = SystemTheme.Special;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
            if (GUILayout.Button(Localizer.MenuBtnHide))
            {
                showMenu = false;
            }

            GUILayout.EndVertical();
            GUI.DragWindow();
        }
    }
}
