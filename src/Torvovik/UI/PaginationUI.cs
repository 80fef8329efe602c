/*
 * Base for scrolling lists loaded page by page from a URL. LoadNext builds a paged request and
 * hands it to the virtual LoadURL, which subclasses override to fetch and fill the list, setting
 * Loading back to false when they finish. Scrolling near the bottom asks for the next page, and a
 * changed search query restarts from page one. While Loading is true, further requests are
 * dropped. A 10-second timeout or any master-server connect or disconnect clears it.
 */
using System;
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.DVN;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Torvovik.UI
{
    public class PaginationUI : MonoBehaviour
    {
        public ScrollRect scrollRect;
        public LocaleTextUI paginationStatusText;
        public InputField searchInputField;
        
        /// <summary>
        /// Either empty or a ready "&amp;query=..." suffix that is appended to every request URL.
        /// </summary>
        private string searchArguments = "";
        
        protected int Page { get; private set; } = 0;
        private string URL { get; set; }
        private const float ScrollLoadThreshold = 0.1f;
        private bool scrollLoadingEnabled = true;
        private bool loading;
        protected bool Loading
        {
            get => loading;
            // Every assignment also cancels a pending timeout, so an earlier timer cannot clear a
            // later load, and LoadNext's own set to true drops any stale timer before scheduling a
            // new one.
            set
            {
                loading = value;
                CancelInvoke(nameof(LoadingTimeout));
            }
        }
        /// <summary>
        /// Objects created for loaded rows; ResetLoad destroys them all.
        /// </summary>
        protected readonly List<GameObject> PaginationGameObjects = new List<GameObject>();

        protected virtual void Awake()
        {
            Main.ClientToMasterServer.Connected += OnConnected;
            Main.ClientToMasterServer.Disconnected += OnDisconnected;
            
            scrollRect.onValueChanged.AddListener(OnScrollValueChanged);
            if (searchInputField != null)
            {
                searchInputField.onEndEdit.AddListener(OnSearchEndEdit);
            }
        }

        protected virtual void OnDestroy()
        {
            Main.ClientToMasterServer.Connected -= OnConnected;
            Main.ClientToMasterServer.Disconnected -= OnDisconnected;
        }

        /// <summary>
        /// With newLoad false, the page counter and existing rows are kept and the next page is
        /// appended.
        /// </summary>
        public void LoadNext(string url, bool newLoad = true)
        {
            if (Loading)
            {
                return;
            }

            if (newLoad)
            {
                ResetLoad();
            }

            // Switching to another URL clears the search box so an old query does not carry over.
            if (URL != url)
            {
                if (searchInputField != null)
                {
                    searchInputField.text = "";
                    UpdateSearchArguments();
                }
            }
            
            URL = url;
            Page++;
            Loading = true;
            
            paginationStatusText.SetText(Locale.Get(LocaleKey.LOADING));
            
            // One item per 64-pixel cell of the screen, rounded up: 1920x1080 gives 30 x 17 = 510
            // items per page.
            int pageSize = Mathf.CeilToInt(Screen.height / 64f) * Mathf.CeilToInt(Screen.width / 64f);
            // Joins with & when the URL already has a query and with ? otherwise, e.g.
            // "worlds?status=1" becomes "worlds?status=1&per_page=510&page=1".
            LoadURL($"{url}{(url.Contains("?") ? "&" : "?")}per_page={pageSize}&page={Page}{searchArguments}");
            
            Invoke(nameof(LoadingTimeout), 10f);
        }

        protected virtual void LoadURL(string url)
        {
            DVConsole.Log($"[{nameof(PaginationUI)}] {nameof(LoadURL)}: {url}");
        }

        protected void DisableScrollLoading()
        {
            scrollLoadingEnabled = false;
        }

        void LoadingTimeout()
        {
            Loading = false;
        }

        protected virtual void ResetLoad()
        {
            Page = 0;
            scrollLoadingEnabled = true;
            RemovePaginationGameObjects();
        }

        private void OnScrollValueChanged(Vector2 scroll)
        {
            // The vertical normalized position nears 0 at the bottom of the content, so the next
            // page loads within the last tenth; LoadNext ignores this while a load is running.
            if (scrollLoadingEnabled && scroll.y <= ScrollLoadThreshold)
            {
                LoadNext(URL, false);
            }
        }

        private void OnSearchEndEdit(string text)
        {
            string lastSearchArguments = searchArguments;
            UpdateSearchArguments();
            // Only a changed query restarts from page one on the same URL.
            if (searchArguments != lastSearchArguments)
            {
                LoadNext(URL);
            }
        }
        private void UpdateSearchArguments()
        {
            // Escaped so spaces and symbols are valid in the URL, e.g. "red hat" becomes
            // "&query=red%20hat".
            searchArguments = string.IsNullOrEmpty(searchInputField.text) ? "" : "&query=" + Uri.EscapeDataString(searchInputField.text);
        }

        private void RemovePaginationGameObjects()
        {
            foreach (GameObject paginationGameObject in PaginationGameObjects)
            {
                Object.Destroy(paginationGameObject);
            }

            PaginationGameObjects.Clear();
        }
        
        private void OnConnected(DVNConnection connection) { Loading = false; }
        private void OnDisconnected(DVNConnection connection) { Loading = false; }
    }
}
