/*
 * Holds a trigger flag and the match it belongs to.
 */
using UnityEngine;

namespace Matches
{
    public class MatchCollider : MonoBehaviour
    {
        public bool IsTrigger { get; set; }
        public MatchNetwork MatchNetwork { get; set; }
    }
}
