/*
 * Command-line argument names for service addresses, a password, ports, and server, path and match
 * settings.
 */
namespace VALVOLIX.Utils {
    public static class DVCLArg {
        
        // LOCATIONS
        public const string DVN_ADDRESS = "--dvn-address";
        public const string DVDB_ADDRESS = "--dvdb-address";
        public const string DVDB_PASSWORD = "--dvdb-password";
        
        public const string MASTER_SERVER_PORT = "--master-server-port";

        /// <summary>
        /// MASTER_SERVER, SERVER and MATCH_EDITOR use one leading dash and the others use two, so
        /// any lookup must match the exact text.
        /// </summary>
        public const string MASTER_SERVER = "-sqlx-master-server";
        public const string SERVER_PATH = "--sqlx-server-path";
            public const string SERVER = "-sqlx-server";
            public const string SERVER_PORT = "--sqlx-server-port";
        public const string MATCH_WORLD = "--sqlx-match-world";
        public const string MATCH_EDITOR = "-sqlx-match-editor";
    }
}
