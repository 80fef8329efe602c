/*
 * Static registries of handlers for player stat events. Code adds handlers to one of these lists,
 * then passes that list to Invoke along with the player's server controller. MatchFinished is the
 * only event that carries two extra int values, through the generic overload.
 */
using System.Collections.Generic;
using Units;

namespace Data.Stats
{
    public static class UserStatEvents
    {
        public static readonly List<UserStatsEventHandler> MatchJoined = new List<UserStatsEventHandler>();
        public static readonly List<UserStatsTTEventHandler<int, int>> MatchFinished = new List<UserStatsTTEventHandler<int, int>>();
        public static readonly List<UserStatsEventHandler> MatchLeft = new List<UserStatsEventHandler>();
        public static readonly List<UserStatsEventHandler> Died = new List<UserStatsEventHandler>();
        public static readonly List<UserStatsEventHandler> Killed = new List<UserStatsEventHandler>();
        public static readonly List<UserStatsEventHandler> ProjectileShot = new List<UserStatsEventHandler>();
        public static readonly List<UserStatsEventHandler> CoinPicked = new List<UserStatsEventHandler>();
        public static readonly List<UserStatsEventHandler> ExperiencePicked = new List<UserStatsEventHandler>();
        public static readonly List<UserStatsEventHandler> PowerupPicked = new List<UserStatsEventHandler>();
        public static readonly List<UserStatsEventHandler> WeaponPicked = new List<UserStatsEventHandler>();

        /// <summary>
        /// Handlers run in list order. An exception in one stops the rest. Adding or removing
        /// handlers in this list during the loop makes the List enumerator throw
        /// InvalidOperationException.
        /// </summary>
        public static void Invoke(List<UserStatsEventHandler> handlers, PlayerServerController playerServerController)
        {
            foreach (UserStatsEventHandler handler in handlers)
            {
                handler(playerServerController);
            }
        }

        /// <summary>
        /// Same as above, but each handler also receives the two extra values. For MatchFinished
        /// both are ints.
        /// </summary>
        public static void Invoke<T1, T2>(List<UserStatsTTEventHandler<T1, T2>> handlers, PlayerServerController playerServerController, T1 t1, T2 t2)
        {
            foreach (UserStatsTTEventHandler<T1, T2> handler in handlers)
            {
                handler(playerServerController, t1, t2);
            }
        }
    }
}
