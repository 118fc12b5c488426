/*
 * Hosts the workshop screen: it switches between the published list and the editor and owns the
 * Steam callback objects both of them use. The Callbacks property creates the handler on first use
 * and rebinds it to this manager on every later access. The handler reports created items and
 * overlay closes back through the manager, refreshing the published list, and its SubmitResult is
 * shared with the editor to track a pending upload.
 */
using NetworkUI;
using Welremex;
using Steamworks;
using System;
using UnityEngine;

namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
    public class ContentManager : MonoBehaviour
    {
        public PublishedOverview PublishedList;
        public ContentEditor ContentEditor;

        private CallbackHandler callbacks;
        /// <summary>
        /// Created on first access; later accesses rebind the manager reference to this instance.
        /// </summary>
        public CallbackHandler Callbacks
        {
            get
            {
                if (callbacks == null)
                    callbacks = new CallbackHandler (this);
                else
                    callbacks.SetManager (this);
                return callbacks;
            }
        }

        void OnDisable ()
        {
            ResetMenus ();
        }

        void OnDestroy ()
        {
            callbacks.Dispose ();
            callbacks = null;
        }

        /// <summary>
        /// Escape is refused while an item update is still being submitted.
        /// </summary>
        public bool AllowsEscape ()
        {
            return !Callbacks.SubmitResult.IsActive ();
        }

        /// <summary>
        /// Hides the editor and shows the published list; also runs whenever this manager is
        /// disabled.
        /// </summary>
        public void ResetMenus ()
        {
            ContentEditor.gameObject.SetActive (false);
            PublishedList.gameObject.SetActive (true);
        }

        //SteamAPI callbacks
        public class CallbackHandler : IDisposable
        {
            public CallResult<CreateItemResult_t> CreateItemResult;
            public CallResult<SteamUGCQueryCompleted_t> QueryCompleted;
            public Callback<GameOverlayActivated_t> OverlayChanged;
            public CallResult<SubmitItemUpdateResult_t> SubmitResult;

            private ContentManager manager;

            public CallbackHandler (ContentManager manager)
            {
                CreateItemResult = CallResult<CreateItemResult_t>.Create (OnCreateItemResult);
                // Created without a handler; the code that issues a query binds its own callback
                // when it sets the call.
                QueryCompleted = CallResult<SteamUGCQueryCompleted_t>.Create ();
                OverlayChanged = Callback<GameOverlayActivated_t>.Create (delegate (GameOverlayActivated_t newState)
                {
                    //If the manager exists and is active, and the overlay is closing, refresh
                    if (manager != null && manager.gameObject.activeInHierarchy && newState.m_bActive == 0)
                    {
                        manager.PublishedList.RecreateList ();
                    }
                });
                SubmitResult = CallResult<SubmitItemUpdateResult_t>.Create ();

                SetManager (manager);
            }

            public void SetManager (ContentManager manager)
            {
                this.manager = manager;
            }

            /// <summary>
            /// A failed call is ignored; an OK result refreshes the published list and any other
            /// result is logged.
            /// </summary>
            private void OnCreateItemResult (CreateItemResult_t data, bool failure)
            {
                if (failure)
                    return;
                if (data.m_eResult == EResult.k_EResultOK)
                {
                    manager.PublishedList.RecreateList ();
                }
                else
                    Log.WriteError (String.Format ("Error creating item: {0}", data.m_eResult));
            }

            #region IDisposable Support
            private bool disposedValue = false; // To detect redundant calls

            /// <summary>
            /// Disposes all four Steam callback objects at most once; the flag makes repeat calls
            /// do nothing.
            /// </summary>
            protected virtual void Dispose (bool disposing)
            {
                if (!disposedValue)
                {
                    CreateItemResult?.Dispose ();
                    CreateItemResult = null;
                    QueryCompleted?.Dispose ();
                    QueryCompleted = null;
                    OverlayChanged?.Dispose ();
                    OverlayChanged = null;
                    SubmitResult?.Dispose ();
                    SubmitResult = null;
                    disposedValue = true;
                }
            }

            ~CallbackHandler ()
            {
                Dispose (false);
            }

            public void Dispose ()
            {
                Dispose (true);
                GC.SuppressFinalize (this);
            }
            #endregion
        }
    }
}
