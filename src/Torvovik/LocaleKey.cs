/*
 * Localisation key constants, each value identical to its identifier, grouped into connection
 * status, pagination, loading, edit-tool saving, and patron and version labels.
 */
using UnityEngine;

namespace Torvovik {
    public static class LocaleKey {
        
        /// <summary>
        /// Connection and sign-in progress keys, running from the startup request through connect,
        /// failure and disconnect.
        /// </summary>
        public const string REQUEST_STARTUP = "REQUEST_STARTUP";
        public const string CONNECTING_MASTER_SERVER = "CONNECTING_MASTER_SERVER";
        public const string CONNECTED = "CONNECTED";
        public const string FAILED_CONNECT_MASTER_SERVER = "FAILED_CONNECT_MASTER_SERVER";
        public const string DISCONNECTED = "DISCONNECTED";
        public const string SIGNING_IN = "SIGNING_IN";

        /// <summary>
        /// Key for the editor popup about loading a local draft.
        /// </summary>
        public const string WORLD_EDITOR_POPUP_LOAD_LOCAL_DRAFT = "WORLD_EDITOR_POPUP_LOAD_LOCAL_DRAFT";

        // WORLDS PAGINATION
        public const string WORLDS_PAGINATION_NO_WORLDS = "WORLDS_PAGINATION_NO_WORLDS";
        public const string WORLDS_PAGINATION_NO_PAGES = "WORLDS_PAGINATION_NO_PAGES";
        // INVENTORY PAGINATION
        public const string INVENTORY_PAGINATION_NO_ITEMS = "INVENTORY_PAGINATION_NO_ITEMS";
        public const string INVENTORY_PAGINATION_NO_PAGES = "INVENTORY_PAGINATION_NO_PAGES";

        public const string LOADING = "LOADING";

        /// <summary>
        /// The three edit-tool keys hold the save, saving and saved labels.
        /// </summary>
        public const string EDIT_TOOL_SAVE = "EDIT_TOOL_SAVE";
        public const string EDIT_TOOL_SAVING = "EDIT_TOOL_SAVING";
        public const string EDIT_TOOL_SAVED = "EDIT_TOOL_SAVED";
        
        public const string PATRON_LIST = "PATRON_LIST";

        public const string GAME_VERSION = "GAME_VERSION";
    }

}
