/*
 * Player animation states; the aim and shoot sets each list five angles, in the order base, 45
 * down, down, 45 up, up.
 */
using UnityEngine;


namespace Units {
    public enum PlayerAnimation {
        idle, run, run_backwards,
        jump_up, jump_down, fall,

        idle_aim, idle_aim_45_down, idle_aim_down, idle_aim_45_up, idle_aim_up,
        idle_shoot, idle_shoot_45_down, idle_shoot_down, idle_shoot_45_up, idle_shoot_up,

        /// <summary>
        /// Running aim sets repeat the same five-angle order for forward and backward running.
        /// </summary>
        run_aim, run_aim_45_down, run_aim_down, run_aim_45_up, run_aim_up,
        run_backwards_aim, run_backwards_aim_45_down, run_backwards_aim_down, run_backwards_aim_45_up, run_backwards_aim_up,

        swim, swim_diagonal, swim_idle,
        climb, climb_sideways, climb_idle,
        climb_h, climb_h_idle,
        swagger
    }
}
