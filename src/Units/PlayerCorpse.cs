/*
 * Spawns a corpse from a prefab with a random sprite and drops it under gravity until it lands,
 * then disables its own updates so it stays put. Every live corpse sits in the shared Corpses list
 * from Awake until OnDestroy. A positive CorpseDuration destroys it after that many seconds, and
 * one more than 30 units from the camera is destroyed on its next Update.
 */
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.Units;
using UnityEngine;

namespace Units
{
    [RequireComponent(typeof(DVUnitController2D), typeof(SpriteRenderer))]
    public class PlayerCorpse : MonoBehaviour
    {
        public Sprite[] sprites;

        public DVUnitController2D controller;
        public SpriteRenderer spriteRenderer;

        private const float Gravity = -32f;

        private Vector2 velocityDelta;

        public static readonly List<PlayerCorpse> Corpses = new List<PlayerCorpse>();

        public static int CorpseDuration;

        private void Reset()
        {
            controller = GetComponent<DVUnitController2D>();
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        private void Awake()
        {
            controller.TotalHorizontalRays = 0;
            controller.TotalVerticalRays = 2;
            controller.StepSize = 100;

            Corpses.Add(this);
            controller.Init(LayerMask.GetMask("Tile"), LayerMask.GetMask("PlatformTile"));

            // A zero or negative value schedules no timed destruction.
            if (CorpseDuration > 0)
                Destroy(gameObject, CorpseDuration);
        }

        private void OnDestroy()
        {
            Corpses.Remove(this);
        }

        private void Update()
        {
            if (Vector2.Distance(DVCamera2D.Instance.cam.transform.position, transform.position) < 30)
            {
                // Speed builds by 32 units per second each second, so after 0.5 s it reaches -16.
                velocityDelta.y += Gravity * Time.deltaTime;

                if (!controller.IsGrounded)
                {
                    var delta = velocityDelta * Time.deltaTime;
                    controller.Move(delta, true);
                }
                else
                {
                    // Once grounded, Update stops running, so the landed corpse is no longer
                    // checked against the camera distance.
                    enabled = false;
                }
            }
            else
            {
                Destroy(gameObject);
            }
        }
        
        public static void Spawn(Vector2 position, bool flipX)
        {
            var corpseObject = Instantiate(DVResources<GameObject>.Load("Prefabs/PlayerCorpse"));
            corpseObject.transform.position = position + new Vector2(0, -0.25f);
            var corpse = corpseObject.GetComponent<PlayerCorpse>();

            // The integer overload excludes the upper bound, so the index runs from 0 to Length -
            // 1.
            var spriteIndex = Random.Range(0, corpse.sprites.Length);

            corpse.spriteRenderer.flipX = flipX;
            corpse.spriteRenderer.sprite = corpse.sprites[spriteIndex];

            // Any sprite other than the first lowers the collider offset by 0.5.
            if (spriteIndex != 0)
            {
                Vector2 offset = corpse.controller.BoxCollider2D.offset;
                corpse.controller.BoxCollider2D.offset = new Vector2(offset.x, offset.y - 0.5f);
            }
        }
    }
}
