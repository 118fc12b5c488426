/*
 * Stages an edit of one Steam Workshop item and submits it. SetActive opens a UGC update handle
 * for the chosen item and resets the form. The type dropdown (SetContentIndex) then decides
 * whether the user picks a mod folder under gamedata/mods or a save under gamedata/savegames. Each
 * setter stores its value and re-checks whether Submit may be pressed. StartSubmit pushes content,
 * tags and preview onto the handle and submits it through the manager's shared SubmitResult call
 * result, and Update polls upload progress while that result is pending. SetActive must run first,
 * since every later Steam call uses the handle it creates.
 */
using NetworkUI;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;
using Welremex.JSON;
using Welremex.UI.Localization;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
    public class ContentEditor : MonoBehaviour
    {
        //Placeholder for the game's Steam app id
        private const uint SteamAppId = 0u;

        /// <summary>
        /// Dropdown index i maps to Tags[i - 1]; index 0 means no valid type, so "World" (Tags[5])
        /// is dropdown index 6, the value tested throughout for world submissions.
        /// </summary>
        private static readonly String[] Tags = new String [] { "Miscellaneous", "Texture Pack", "Item Pack", "Complete Overhaul", "Utilities", "World" };
        /// <summary>
        /// Holds exactly one tag after SetContentIndex, which is passed whole to SetItemTags on
        /// submit.
        /// </summary>
        private readonly List<String> queuedTags = new List<String> ();

        public RectTransform PathListParent;
        public GameObject PathItemPrototype;

        public RectTransform WorldListParent;
        public GameObject WorldListPrototype;

        public TextMeshProUGUI Header, ActivePath;
        public TMP_InputField ChangelogField, ThumbnailPathField;
        public GameObject ContentModInfo, ContentWorldInfo;
        public TextMeshProUGUI ScenarioSelectedWorld;
        public TMP_InputField ScenarioNameInput, ScenarioDescriptionInput;
        public UnityEngine.UI.Button[] BackButtons;
        public UnityEngine.UI.Button SubmitButton;
        public TextMeshProUGUI UpdateStateDescription;
        public UnityEngine.UI.Slider UpdateStateSlider;

        public TMP_Dropdown ContentTypeDropdown;
        public ContentManager Manager;

        /// <summary>
        /// Snapshot of the item being edited; SetContentIndex(-1) reads its tag string to preselect
        /// the type.
        /// </summary>
        private SteamUGCDetails_t activeDetails;
        /// <summary>
        /// Handle from StartItemUpdate in SetActive; every SetItem* call and the final
        /// SubmitItemUpdate target it.
        /// </summary>
        private UGCUpdateHandle_t updateHandle;

        private string changeLog;
        private string contentPath;
        private string queuedThumbnail;

        /// <summary>
        /// Current dropdown index (0 = invalid, 6 = world, anything else = mod folder); decides
        /// both the submit path and the Submit button rule.
        /// </summary>
        private int contentType;
        private string scenarioName;
        private string scenarioDescription;
        private string scenarioContentPath;

        /// <summary>
        /// Resets the editor whenever it is hidden, which includes ResetMenus after a submission
        /// finishes.
        /// </summary>
        void OnDisable ()
        {
            activeDetails = new SteamUGCDetails_t ();
            ClearModInfoList ();
            ClearWorldList ();
            ContentModInfo.SetActive (false);
            ContentWorldInfo.SetActive (false);

            // Drops any pending submit result, so Update stops polling progress and AllowsEscape
            // no longer blocks.
            Manager.Callbacks.SubmitResult.Cancel ();
            UpdateStateSlider.gameObject.SetActive (false);

            // StartSubmit disables these while uploading; they are enabled again here.
            foreach( Button b in BackButtons )
                b.interactable = true;
        }

        /// <summary>
        /// Polls Steam each frame only while a submission is pending.
        /// </summary>
        void Update ()
        {
            if( Manager.Callbacks.SubmitResult.IsActive () )
            {
                EItemUpdateStatus status = SteamUGC.GetItemUpdateProgress (updateHandle, out ulong bytesProcessed, out ulong bytesTotal);
                //Hide if there's no status
                if( status == EItemUpdateStatus.k_EItemUpdateStatusInvalid )
                {
                    UpdateStateSlider.gameObject.SetActive (false);
                    UpdateStateDescription.SetText ((string)null);
                    return;
                }

                string statusStr;
                switch( status )
                {
                    case EItemUpdateStatus.k_EItemUpdateStatusCommittingChanges:
                        // Each known phase picks its own localized string; all of them receive the
                        // processed and total byte counts as format arguments.
                        statusStr = Locale.GetTranslationFormat ("contentmanager.statecommittingchanges", bytesProcessed, bytesTotal);
                        break;
                    case EItemUpdateStatus.k_EItemUpdateStatusPreparingConfig:
                        statusStr = Locale.GetTranslationFormat ("contentmanager.statepreparingconfig", bytesProcessed, bytesTotal);
                        break;
                    case EItemUpdateStatus.k_EItemUpdateStatusPreparingContent:
                        statusStr = Locale.GetTranslationFormat ("contentmanager.statepreparingcontent", bytesProcessed, bytesTotal);
                        break;
                    case EItemUpdateStatus.k_EItemUpdateStatusUploadingContent:
                        statusStr = Locale.GetTranslationFormat ("contentmanager.stateuploadingcontent", bytesProcessed, bytesTotal);
                        break;
                    case EItemUpdateStatus.k_EItemUpdateStatusUploadingPreviewFile:
                        statusStr = Locale.GetTranslationFormat ("contentmanager.stateuploadingpreview", bytesProcessed, bytesTotal);
                        break;
                    default:
                        // Any status other than the five phases above (and Invalid, handled
                        // earlier) throws from Update.
                        throw new ArgumentOutOfRangeException ("result", status, "Unexpected item progress state");
                }

                UpdateStateSlider.gameObject.SetActive (true);
                // Fraction for the slider; with 512 of 2048 bytes it shows 0.25, and a zero total
                // shows 0 instead of dividing by zero.
                UpdateStateSlider.value = bytesTotal == 0 ? 0 : (float)((double)bytesProcessed / (double)bytesTotal);
                UpdateStateDescription.SetText (statusStr);
            }
        }

        /// <summary>
        /// Applies dropdown index i, or with -1 derives the index from the first tag of
        /// activeDetails, then shows the matching picker and queues the tag.
        /// </summary>
        public void SetContentIndex (int i)
        {
            string tag;
            // -1 is the "detect from item" mode used by SetActive.
            if (i == -1)
            {
                try
                {
                    //tag is first string until , in details
                    tag = activeDetails.m_rgchTags.Split (new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    bool found = false;
                    for (int j = 0; j < Tags.Length; ++j)
                        if (Tags[j].Equals (tag))
                        {
                            i = j + 1;
                            found = true;
                            break;
                        }
                    if (!found)
                        tag = Tags[0];
                }
                catch (Exception)
                {
                    tag = Tags[0];
                }
            }
            else
                tag = Tags[Welremex.Math.Clamp (i - 1, 0, Tags.Length - 1)];
            if (i < 0) i = 0;

            // Clearing the folder also sets contentPath to null, so a later valid pick has to be
            // made again.
            if (i == 0) //Invalid, clear everything
            {
                ClearModInfoList ();
                ClearWorldList ();

                ContentModInfo.SetActive (false);
                ContentWorldInfo.SetActive (false);
                SetContentFolder (null, null);
            }
            else if (i == 6) //world - Complete Overhaul is separate from world, it has a mod json setup to load
            {
                // The list is only built the first time the panel opens, so repeated picks of the
                // same type do not spawn duplicate rows.
                if (!ContentWorldInfo.activeSelf)
                {
                    ContentWorldInfo.SetActive (true);
                    FillWorldList ();
                }

                ClearModInfoList ();

                ContentModInfo.SetActive (false);
            }
            else
            {
                // Same guard as the world branch, for the mod folder list.
                if (!ContentModInfo.activeSelf)
                {
                    ContentModInfo.SetActive (true);
                    FillModInfoList ();
                }

                ClearWorldList ();

                ContentWorldInfo.SetActive (false);
            }

            queuedTags.Clear ();
            queuedTags.Add (tag);

            // Without notify, so the dropdown does not call back into this method.
            ContentTypeDropdown.SetValueWithoutNotify (i);
            contentType = i;

            UpdateSubmitButtonInteractable ();
        }

        public void SetScenarioName (string name)
        {
            ScenarioNameInput.SetTextWithoutNotify (name);
            scenarioName = name;
            UpdateSubmitButtonInteractable ();
        }

        public void SetScenarioDescription (string description)
        {
            ScenarioDescriptionInput.SetTextWithoutNotify (description);
            scenarioDescription = description;
            UpdateSubmitButtonInteractable ();
        }

        private void SetScenarioContent (string path)
        {
            ScenarioSelectedWorld.SetText (Locale.GetTranslation ("general.selected") + " " + path);
            scenarioContentPath = path;
            UpdateSubmitButtonInteractable ();
        }

        /// <summary>
        /// Opens the update handle for the item and resets every field and the form for editing.
        /// </summary>
        public void SetActive (SteamUGCDetails_t details)
        {
            //Creates a staged item, must be submitted after populating
            updateHandle = SteamUGC.StartItemUpdate (new AppId_t (SteamAppId), details.m_nPublishedFileId);

            // Must be set before SetContentIndex(-1) below, which reads its tags.
            this.activeDetails = details;

            ChangelogField.text = null;
            SetContentFolder (null, null);
            SubmitChangelog (null);

            gameObject.SetActive (true);
            SetContentIndex (-1);
            SubmitThumbnailPath (null);

            SetScenarioContent (null);
            SetScenarioName (null);
            SetScenarioDescription (null);

            Header.SetText (Locale.GetTranslationFormat ("contentmanager.contenteditheader", string.IsNullOrWhiteSpace (details.m_rgchTitle) ? "Untitled workshop item" : details.m_rgchTitle));
        }

        /// <summary>
        /// Builds one button per save folder that looks like a valid world; clicking a row selects
        /// it as the scenario content.
        /// </summary>
        public void FillWorldList ()
        {
            try
            {
                //Populate the list of saves in gamedata/savegames/
                //Will call SetScenarioContent for the chosen save folder
                string[] dirs = Directory.GetDirectories ("gamedata/savegames/");
                List<string> results = new List<string> ();
                //Add every valid version to results, then sort later
                dirs.AsParallel ().ForAll (directory =>
                {
                    if (!new FileInfo (Path.Combine (directory, "settings_variable.json")).Exists)
                        return;

                    if (!Directory.Exists (Path.Combine (directory, "chunks/")))
                        return;

                    //Try read the worldType int. Only 0 and 1 are valid types.
                    if (!JSONHelper.DeserializeToToken (Path.Combine (directory, "settings_readonly.json"), out JToken token))
                        return;

                    // An exception thrown here or in any other check leaves ForAll and reaches the
                    // catch below before any row is spawned, so the list stays empty.
                    int saveType = token.Value<int> ("WorldType");
                    if (saveType != 0 && saveType != 1)
                        return;

                    lock (results)
                        results.Add (directory);
                });

                // Rows appear in descending order of their full path string.
                foreach (string directory in results.OrderByDescending (str => str))
                    SpawnItem (directory);
            }
            catch (Exception e)
            {
                Log.WriteException ("Exception loading content options:", e);
            }

            //Create a button for the desired world, and set its properties
            void SpawnItem (string path)
            {
                GameObject serverItem = Instantiate (WorldListPrototype, WorldListParent);
                serverItem.SetActive (true);

                serverItem.transform.GetChild (0).GetComponent<Button> ().onClick.AddListener (delegate
                {
                    SetScenarioContent (path);
                });

                // For a folder path this yields its last segment, used as the row label.
                serverItem.transform.GetChild (1).GetComponent<TextMeshProUGUI> ().SetText (System.IO.Path.GetFileNameWithoutExtension (path));
            }

            // Choosing a different world list starts with empty scenario text, which also keeps
            // Submit disabled until both are filled.
            SetScenarioName (null);
            SetScenarioDescription (null);
        }

        /// <summary>
        /// Builds one button per modInfo.json found at any depth under gamedata/mods.
        /// </summary>
        public void FillModInfoList ()
        {
            try
            {
                //Populate the list of mods in gamedata/mods/
                //Mod name pulled from modinfo.json
                //Will call SetContentFolder for the chosen mod folder
                string modDirectory = Path.Combine (Environment.CurrentDirectory, "gamedata/mods/");
                foreach (string path in Directory.EnumerateFiles (modDirectory, "modInfo.json", SearchOption.AllDirectories))
                {
                    string relPath = IOHelper.SimplifyRelativeDirectory (path, modDirectory);
                    string dirPath = Path.GetDirectoryName (relPath);

                    GameObject serverItem = Instantiate (PathItemPrototype, PathListParent);
                    serverItem.SetActive (true);

                    serverItem.transform.GetChild (0).GetComponent<Button> ().onClick.AddListener (delegate
                    {
                        // The relative path is only shown to the user; the absolute folder holding
                        // modInfo.json is what gets uploaded.
                        SetContentFolder (dirPath, Path.GetDirectoryName (path));
                    });

                    serverItem.transform.GetChild (1).GetComponent<TextMeshProUGUI> ().SetText (dirPath);
                }
            }
            catch (Exception e)
            {
                Log.WriteException ("Exception loading content options:", e);
            }
        }

        public void SubmitChangelog (string str)
        {
            changeLog = str;
            UpdateSubmitButtonInteractable ();
        }

        /// <summary>
        /// Accepts a thumbnail only if it names an existing file; otherwise the queued preview is
        /// dropped and the field is emptied.
        /// </summary>
        public void SubmitThumbnailPath (string path)
        {
            //Ensure path exists and isn't garbage
            if (string.IsNullOrWhiteSpace (path) || !File.Exists (path))
            {
                queuedThumbnail = null;
                ThumbnailPathField.SetTextWithoutNotify ("");
                return;
            }

            queuedThumbnail = path;
        }

        /// <summary>
        /// Applies content, tags and optional preview to the handle, then submits it with the
        /// changelog.
        /// </summary>
        public void StartSubmit ()
        {
            //If world, we prepare the save
            if (contentType == 6)
            {
                // A failed world copy returns before anything is submitted, leaving the form as it
                // was.
                if (!TryPrepareWorldSave ())
                    return;
            }
            else  //If anything else, just set the path
                SteamUGC.SetItemContent (updateHandle, contentPath);

            //Set tags off the UI
            SteamUGC.SetItemTags (updateHandle, queuedTags);

            //Set thumbnail if given
            if (queuedThumbnail != null)
            {
                SteamUGC.SetItemPreview (updateHandle, queuedThumbnail);
            }

            //Request submission of the item
            Manager.Callbacks.SubmitResult.Set (SteamUGC.SubmitItemUpdate (updateHandle, changeLog), delegate (SubmitItemUpdateResult_t result, bool error)
            {
                if (error)
                    Log.WriteError ("IO error submitting item update");
                else if (result.m_eResult != EResult.k_EResultOK)
                    Log.WriteError (String.Format ("Error submitting item update: {0}", result.m_eResult));
                else
                {
                    Log.Write (String.Format ("Submit item result: {0}", result.m_eResult));
                }
                // On any outcome the pickers are hidden and ResetMenus hides this editor, which
                // runs OnDisable.
                ContentModInfo.SetActive (false);
                ContentWorldInfo.SetActive (false);
                Manager.ResetMenus ();
            });

            // Copies the chosen save into a fresh folder under the temp path, writes
            // scenarioInfo.json there, and points the item content at that copy.
            bool TryPrepareWorldSave ()
            {
                /*
                Steam can only publish a folder and we'll include what we want rather than excluding stuff.
                We save to the temp path under a temorary directory, copy the desired world, modify the path to the path copied.
                It's not really a graceful way to submit the word but with the ugc api, they need to be in folders. Sucks but work. :O
                */
                DirectoryInfo world = new DirectoryInfo (scenarioContentPath);
                // Returning false here aborts StartSubmit with nothing sent.
                if (!world.Exists)
                    return false;

                DirectoryInfo directory = null;

                //Try 100 times at making an unused directory in cache
                for (int i = 0; directory == null && i++ < 100;)
                {
                    string path = UnityEngine.Random.Range (0, int.MaxValue).ToString ();
                    directory = new DirectoryInfo (System.IO.Path.Combine(Path.GetTempPath (), "pip_cs_cache", path));
                    //Ensure it didn't generate the same path already used
                    if (directory.Exists)
                    {
                        directory = null;
                        continue;
                    }

                    //Try make the directory, might fail if the user doesn't have permission to temppath
                    try
                    {
                        directory.Create ();
                    }
                    catch (Exception)
                    {
                        directory = null;
                    }
                }
                //If we failed to generate a valid directory, cancel out
                if (directory == null)
                    return false;

                //Copy the world to the cache directory
                IOHelper.CopyDirectory (world, directory, true);

                //Write scenario json info to the save copy
                string scenarioInfoDocumentPath = Path.Combine (directory.FullName, "scenarioInfo.json");
                JObject root = new JObject ();
                root.Add ("name", scenarioName);
                root.Add ("description", scenarioDescription);
                // The file lands only in the copy, so the original save is left untouched.
                JSONHelper.SerializeToken (scenarioInfoDocumentPath, root);

                //Set the item content to the cache copy
                SteamUGC.SetItemContent (updateHandle, directory.FullName);

                return true;
            }

            //in case the result was instantaneous don't fall through to false
            UpdateSubmitButtonInteractable ();
            Log.Write ("Submitting item...");
            foreach( Button b in BackButtons )
                b.interactable = false;
        }

        /// <summary>
        /// Counts down by index because Destroy takes effect at the end of the frame, so childCount
        /// does not drop during the loop and a "while children remain" loop would never end.
        /// </summary>
        private void ClearWorldList ()
        {
            int count = WorldListParent.childCount;
            while( count-- > 0 )
                Destroy (WorldListParent.GetChild (count).gameObject);
        }

        private void ClearModInfoList ()
        {
            int count = PathListParent.childCount;
            while( count-- > 0 )
                Destroy (PathListParent.GetChild (count).gameObject);
        }

        /// <summary>
        /// A null relative path means no content is chosen; otherwise the relative path is
        /// displayed and the absolute path is kept for upload.
        /// </summary>
        private void SetContentFolder (string relativeDirPath, string absolutePath)
        {
            if (relativeDirPath == null)
            {
                ActivePath.SetText (Locale.GetTranslation ("contentmanager.nocontentpath"));
                contentPath = null;
            }
            else
            {
                ActivePath.SetText (Locale.GetTranslationFormat ("contentmanager.contentpath", relativeDirPath));
                contentPath = absolutePath;
            }

            UpdateSubmitButtonInteractable ();
        }

        /// <summary>
        /// Submit needs a valid type, the fields for that type plus a changelog, and no submission
        /// already pending; for example a world with every text filled but no changelog stays
        /// disabled.
        /// </summary>
        private void UpdateSubmitButtonInteractable ()
        {
            if (contentType == 0)
            {
                SubmitButton.interactable = false;
            }
            else if (contentType == 6)
            {
                SubmitButton.interactable = !string.IsNullOrWhiteSpace (scenarioContentPath) &&
                                            !string.IsNullOrWhiteSpace (scenarioDescription) &&
                                            !string.IsNullOrWhiteSpace (scenarioName) &&
                                            !string.IsNullOrWhiteSpace (changeLog) &&
                                            !Manager.Callbacks.SubmitResult.IsActive ();
            }
            else
            {
                SubmitButton.interactable = !string.IsNullOrWhiteSpace (contentPath) &&
                                            !string.IsNullOrWhiteSpace (changeLog) &&
                                            !Manager.Callbacks.SubmitResult.IsActive ();
            }
        }
    }
}
