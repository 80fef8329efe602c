/*
 * Each LateUpdate, points the 2D camera at the result of LookAt, or at DefaultLookAt when LookAt
 * is unset, in which case DefaultLookAt must be set.
 */
using System;
using VALVOLIX;
using UnityEngine;

namespace Torvovik.Client
{
    public class PlayerCamera : MonoBehaviour
    {
        private DVCamera2D cam;

        public static PlayerCamera Instance { get; private set; }
        
        public Func<Vector2> DefaultLookAt { get; set; }
        public Func<Vector2> LookAt { get; set; }

        private void Awake()
        {
            Instance = this;
            
            cam = GetComponent<DVCamera2D>();
        }

        private void LateUpdate()
        {
            cam.View(LookAt?.Invoke() ?? DefaultLookAt());
        }
    }
}
