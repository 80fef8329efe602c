/*
 * Handles sign-in, guest sign-in, token sign-in and sign-up messages from the master server. Each
 * handler either checks an in-memory token table or posts to the database API, then replies on the
 * same connection with an AuthenticatedMessage holding the compressed JSON of the user's auth
 * datum, or with an AuthErrorMessage. Sign-up posts to "users" and then runs SignIn with the same
 * credentials. Guest sign-in and SignIn both pass the database reply to OnSignInResponse, which
 * fetches the full user record before storing the datum by its token. That token table is what
 * token sign-in reads, and other classes reach it through the static Instance.
 */
using VALVOLIX;
using VALVOLIX.IO;
using VALVOLIX.DVN.DB;
using VALVOLIX.DVN;
using Data;
using Torvovik.Network;
using Torvovik;

namespace Torvovik.MasterServer
{

    public class AuthManager
    {
        /// <summary>
        /// Set by each constructor call, so it points at the most recently built manager.
        /// ChatMasterServer reads it to map a connection to a username.
        /// </summary>
        public static AuthManager Instance { get; private set; }
        /// <summary>
        /// Maps auth tokens to their datums. Entries are added in OnSignInResponse, and this class
        /// never removes them.
        /// </summary>
        public readonly UserAuthDatumHolder UserAuthDatumHolder;

        public AuthManager(MainMasterServer masterServer)
        {
            Instance = this;
            UserAuthDatumHolder = new UserAuthDatumHolder();

            masterServer.SignInMessage += OnSignInMessage;
            masterServer.SignInTokenMessage += OnSignInWithTokenMessage;
            masterServer.SignInGuestMessage += OnSignInGuestMessage;
            masterServer.SignUpMessage += OnSignUpMessage;
        }

        void OnSignInMessage(DVNConnection connection, DVNMessage message)
        {
            SignInMessage msg = message.ReadMessage<SignInMessage>();
            SignIn(connection, msg.usernameOrEmail, msg.password, msg.currentGameAuthOS, msg.currentGameAuthOSLanguage);
        }

        void OnSignInWithTokenMessage(DVNConnection connection, DVNMessage message)
        {
            SignInTokenMessage msg = message.ReadMessage<SignInTokenMessage>();
            // Token sign-in never contacts the database, so it succeeds only for tokens stored by
            // OnSignInResponse in this process.
            if (UserAuthDatumHolder.Auths.TryGetValue(msg.authToken, out UserAuthDatum userAuthDatum))
            {
                // Rebinding the datum to the new connection makes later lookups by connection,
                // such as the chat sender name, find this connection instead of the old one.
                userAuthDatum.Connection = connection;
                connection.Send(new AuthenticatedMessage()
                {
                    userAuthDatumJson = DVJson.ToJson(userAuthDatum).Compress()
                });
            }
            else
            {
                connection.Send(new AuthErrorMessage()
                {
                    errors = new string[1] { "Invalid token" }
                });
                DVConsole.Log("[AuthManager] Invalid token from connection: " + connection.Id);
            }
        }

        void OnSignInGuestMessage(DVNConnection connection, DVNMessage message)
        {
            SignInGuestMessage msg = message.ReadMessage<SignInGuestMessage>();
            // The guest payload is wrapped under a "user" key. The IP comes from the server-side
            // networking player, not from the client message.
            DVDBManager.POSTJson("guest", new GuestAuthPostDatum
            {
                Username = msg.username,
                CurrentGameAuthIP = connection.NetworkingPlayer.Ip,
                CurrentGameAuthOS = msg.currentGameAuthOS,
                CurrentGameAuthOSLanguage = msg.currentGameAuthOSLanguage
            }.ToJsonWrapped("user"), (string response) =>
            {
                OnSignInResponse(connection, response);
            },
            (DVNWebError e) =>
            {
                connection.Send(new AuthErrorMessage()
                {
                    errors = e.GetErrors()
                });
                DVConsole.LogError(e);
            });
        }

        void OnSignUpMessage(DVNConnection connection, DVNMessage message)
        {
            SignUpMessage msg = message.ReadMessage<SignUpMessage>();
            // PasswordConfirmation is filled from the same password, so the confirmation always
            // matches.
            DVDBManager.POSTJson("users", new UserSignUpPostDatum
            {
                Email = msg.email,
                Username = msg.username,
                Password = msg.password,
                PasswordConfirmation = msg.password
            }.ToJsonWrapped("user"), (string response) =>
            {
                // The body of the sign-up reply is ignored. The user is signed in by username
                // through the normal "auth" path.
                SignIn(connection, msg.username, msg.password, msg.currentGameAuthOS, msg.currentGameAuthOSLanguage);
            },
            (DVNWebError e) =>
            {
                connection.Send(new AuthErrorMessage()
                {
                    errors = e.GetErrors()
                });
                DVConsole.LogError(e);
            });
        }

        void SignIn(DVNConnection connection, string login, string password, string currentGameAuthOS, string currentGameAuthOSLanguage)
        {
            // Unlike the guest and sign-up posts, this payload is sent unwrapped.
            DVDBManager.POSTJson("auth", new UserAuthPostDatum
            {
                Login = login,
                Password = password,
                CurrentGameAuthIP = connection.NetworkingPlayer.Ip,
                CurrentGameAuthOS = currentGameAuthOS,
                CurrentGameAuthOSLanguage = currentGameAuthOSLanguage
            }.ToJson(), (string response) =>
            {
                OnSignInResponse(connection, response);
            },
            (DVNWebError e) =>
            {
                connection.Send(new AuthErrorMessage()
                {
                    errors = e.GetErrors()
                });
                DVConsole.LogError(e);
            });
        }

        void OnSignInResponse(DVNConnection connection, string response)
        {
            // Only UserDatum.Id from the auth reply is used before the GET below replaces the
            // whole UserDatum.
            UserAuthDatum userAuthDatum = response.FromJson<UserAuthDatum>();
            DVDBManager.GETJson($"users/{userAuthDatum.UserDatum.Id}", (string userResponse) =>
            {
                userAuthDatum.UserDatum = userResponse.FromJson<UserDatum>();
                // The indexer overwrites any earlier datum stored under the same token instead of
                // throwing.
                UserAuthDatumHolder.Auths[userAuthDatum.AuthToken] = userAuthDatum;
                userAuthDatum.Connection = connection;
                connection.Send(new AuthenticatedMessage()
                {
                    userAuthDatumJson = DVJson.ToJson(userAuthDatum).Compress()
                });
            },
            (DVNWebError e) =>
            {
                // If the user fetch fails, nothing is stored, so the token from the auth reply
                // will not work for token sign-in.
                connection.Send(new AuthErrorMessage()
                {
                    errors = e.GetErrors()
                });
                DVConsole.LogError(e);
            });
        }
    }
}
