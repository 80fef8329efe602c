/*
 * Ranks user roles by explicit integer values that rise down the list with gaps between them, so
 * numeric comparison follows this order.
 */
using UnityEngine;


namespace Data {
    public enum UserRole {
        Guest = 0x0000,
        Basic = 0x000a, // 10
        Editor = 0x0014, // 20
        Moderator = 0x001e, // 30
        ObjectVoyager = 0x0028, // 40
        Admin = 0x0032, // 50
        TeamMember = 0x0064, // 100
        Developer = 0x0142, // 322
    }
}
