using System.Collections.Generic;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
    /// <summary>
    /// Lists the workshop items the player has published; picking one opens it in the editor, and
    /// a new item can be created. The list is asked of Steam again on every enable.
    /// </summary>
    public class PublishedOverview : MonoBehaviour
    {
        //Placeholder for the game's Steam app id
        private const uint SteamAppId = 0u;

        public ContentManager Manager;
        public RectTransform ListParent;
        public GameObject ItemPrototype;

        private readonly List<GameObject> rows = new List<GameObject> ();

        void OnEnable ()
        {
            RecreateList ();
        }

        /// <summary>
        /// Clears the rows and queries the first page of the player's published items; the rows
        /// come back with the query result.
        /// </summary>
        public void RecreateList ()
        {
            foreach( GameObject row in rows )
                Destroy (row);
            rows.Clear ();

            UGCQueryHandle_t query = SteamUGC.CreateQueryUserUGCRequest (SteamUser.GetSteamID ().GetAccountID (), EUserUGCList.k_EUserUGCList_Published, EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items, EUserUGCListSortOrder.k_EUserUGCListSortOrder_CreationOrderDesc, new AppId_t (SteamAppId), new AppId_t (SteamAppId), 1);
            Manager.Callbacks.QueryCompleted.Set (SteamUGC.SendQueryUGCRequest (query), OnQueryCompleted);
        }

        /// <summary>
        /// Wired to the new item button; the list is recreated once Steam has made the item.
        /// </summary>
        public void CreateItem ()
        {
            Manager.Callbacks.CreateItemResult.Set (SteamUGC.CreateItem (new AppId_t (SteamAppId), EWorkshopFileType.k_EWorkshopFileTypeCommunity));
        }

        private void OnQueryCompleted (SteamUGCQueryCompleted_t result, bool failure)
        {
            if( !failure )
            {
                ItemPrototype.SetActive (true);
                for( uint i = 0; i < result.m_unNumResultsReturned; i++ )
                {
                    if( SteamUGC.GetQueryUGCResult (result.m_handle, i, out SteamUGCDetails_t details) )
                    {
                        GameObject row = Instantiate (ItemPrototype, ListParent);
                        row.GetComponentInChildren<TextMeshProUGUI> ().text = string.IsNullOrWhiteSpace (details.m_rgchTitle) ? "Untitled workshop item" : details.m_rgchTitle;
                        row.GetComponent<Button> ().onClick.AddListener (delegate
                        {
                            gameObject.SetActive (false);
                            Manager.ContentEditor.SetActive (details);
                        });
                        rows.Add (row);
                    }
                }
                ItemPrototype.SetActive (false);
            }
            SteamUGC.ReleaseQueryUGCRequest (result.m_handle);
        }
    }
}
