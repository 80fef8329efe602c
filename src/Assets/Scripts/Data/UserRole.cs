using UnityEngine;


namespace Data {
    public enum UserRole {
        Guest = 0x0000,
        Basic = 0x000a, // 10
        Admin = 0x0032, // 50
        Developer = 0x0142, // 322
    }
}
