/*
 * Lists chat command kinds; G and M are separate members alongside Global and Match.
 */
using UnityEngine;


namespace Torvovik {
    public enum ChatCommandKind {
        Clear, Join, Leave, Number, Global, Match, G, M
    }
}
