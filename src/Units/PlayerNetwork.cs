/*
 * Holds a settable player Id and a TeamId fixed at -1.
 */
using UnityEngine;

namespace Units
{
    public class PlayerNetwork : MonoBehaviour
    {
        public int Id { get; set; }
        public int TeamId { get; } = -1;
    }
}
