/*
 * Declares callback signatures for player stat events, one bare and one carrying two generic
 * values.
 */
using Units;

namespace Data.Stats {
    public delegate void UserStatsEventHandler(PlayerServerController playerServerController);
    public delegate void UserStatsTTEventHandler<in T1, in T2>(PlayerServerController playerServerController, T1 t1, T2 t2);
}
