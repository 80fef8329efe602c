/*
 * Adds a SentrySdk component to the same object on Awake and later fills it with the signed-in
 * user's id, email and username, plus the current world id and editor flag. Instance points to the
 * last awakened object.
 */
using Data;
using UnityEngine;

namespace Torvovik
{
    public class TorvovikSentry : MonoBehaviour
    {
        public static TorvovikSentry Instance { get; private set; }

        SentrySdk SentrySdk { get; set; }

        void Awake()
        {
            Instance = this;
            SentrySdk = gameObject.AddComponent<SentrySdk>();
            SentrySdk.Dsn = "YOUR_SENTRY_DSN";
        }

        public void UpdateUserData(UserAuthDatum userAuthDatum)
        {
            // Skips the update when the component is missing, for example when called before
            // Awake.
            if (SentrySdk != null)
            {
                SentrySdk.UserId = userAuthDatum.UserDatum.Id;
                SentrySdk.UserEmail = userAuthDatum.UserDatum.Email;
                SentrySdk.UserUsername = userAuthDatum.UserDatum.Username;
            }
        }

        public void UpdateMatch(MatchDatum matchDatum)
        {
            if (SentrySdk != null)
            {
                SentrySdk.WorldId = matchDatum.WorldDatum.Id;
                SentrySdk.IsEditor = matchDatum.Editor;
            }
        }
    }
}
