/*
 * Moves a box-collider unit through tile layers, casting rays before each translation. Move splits
 * the delta into steps no longer than StepSize. In each step it casts rays from the leading side,
 * clips x at the nearest solid hit, then does the same vertically from the clipped position before
 * calling base.Move. Platform tiles stop downward moves and, unless the unit is moving up, the
 * lowest sideways ray, so units can rise through them. Init must run before any move.
 */
using UnityEngine;
using Matches;

namespace VALVOLIX.Units {
	public class DVUnitController2D : DVController2DBase {
		public bool IsGrounded { get; set; }
		public bool HitCeiling { get; set; }
		private int RaycastHitsLength { get; set; }
		public int TotalHorizontalRays { get; set; } = 8;
		public int TotalVerticalRays { get; set; } = 4;
		public float StepSize { get; set; } = 1f / 16f;

        private bool ignorePlatforms;
        
		private LayerMask tileLayerMask;
        private LayerMask platformTileLayerMask;

		private DVUnitRaycastOrigins raycastOrigins;
        private const int MaxRaycastHits = 10;
		private RaycastHit2D[] RaycastHits { get; } = new RaycastHit2D[MaxRaycastHits];

		private float verticalDistanceBetweenRays;
		private float horizontalDistanceBetweenRays;

		public BoxCollider2D BoxCollider2D { get; private set; }

		public static float SkinSize { get; } = 1f / 1000f;

		public void Init(LayerMask tileLayerMask, LayerMask platformTileLayerMask) {
            this.platformTileLayerMask = platformTileLayerMask;
			this.tileLayerMask = tileLayerMask | platformTileLayerMask;
			BoxCollider2D = GetComponent<BoxCollider2D>();
			Vector2 localScale = transform.localScale;
			// Spreads the rays over the scaled collider minus a skin at each end: a 1×1 box gives
			// (1 - 0.002) / 7 ≈ 0.1426 between horizontal rays and (1 - 0.002) / 3 ≈ 0.3327
			// between vertical ones.
			verticalDistanceBetweenRays = (BoxCollider2D.size.y * Mathf.Abs(localScale.y) - 2 * SkinSize) / (TotalHorizontalRays - 1);
			horizontalDistanceBetweenRays = (BoxCollider2D.size.x * Mathf.Abs(localScale.x) - 2 * SkinSize) / (TotalVerticalRays - 1);
		}

        public override void Move(Vector2 delta) {
			// Limits each step to StepSize on its larger axis: for delta (0.3, -0.1), 0.3 / 0.0625
			// = 4.8 truncates to 4, plus 1 gives five steps of (0.06, -0.02). A zero delta still
			// runs one step.
			int divisions = (int)(Mathf.Max(Mathf.Abs(delta.x), Mathf.Abs(delta.y)) / StepSize) + 1;

			Vector2 stepDelta = new Vector2();
			for (int i = 0; i < divisions; i++) {
				stepDelta.Set(delta.x / divisions, delta.y / divisions);
				MoveImpl(stepDelta);
			}
		}

        private void MoveImpl(Vector2 delta) {
			Bounds bounds = BoxCollider2D.bounds;
			// Ray origins sit SkinSize inside each edge, and every ray length adds SkinSize back.
			bounds.Expand(-2 * SkinSize);
			raycastOrigins.TopLeft = new Vector2(bounds.min.x, bounds.max.y);
			raycastOrigins.BottomRight = new Vector2(bounds.max.x, bounds.min.y);
			raycastOrigins.BottomLeft = bounds.min;

			IsGrounded = false;
			HitCeiling = false;

			// Horizontal movement is resolved first, and the vertical rays are shifted by the
			// clipped x so they test where the box will end up.
			MoveHorizontally(ref delta, ignorePlatforms);
			MoveVertically(ref delta, ignorePlatforms);

            base.Move(delta);
		}

        public void Move(Vector2 delta, bool ignorePlatforms) {
            // The flag applies only during this call, so plain Move calls never pass through
            // platforms.
            this.ignorePlatforms = ignorePlatforms;
            Move(delta);
            this.ignorePlatforms = false;
        }

        public override void ApplyMove(Vector2 delta) {
			transform.Translate(delta);
		}

		private void MoveHorizontally(ref Vector2 deltaMovement, bool ignorePlatforms) {
			bool isGoingRight = deltaMovement.x > 0;
			float rayDistance = Mathf.Abs(deltaMovement.x) + SkinSize;
			Vector3 rayDirection = isGoingRight ? Vector2.right : -Vector2.right;
			Vector3 rayOrigin = isGoingRight ? raycastOrigins.BottomRight : raycastOrigins.BottomLeft;

			for (int i = 0; i < TotalHorizontalRays; i++) {
				Vector2 ray = new Vector2(rayOrigin.x, rayOrigin.y + i * verticalDistanceBetweenRays);
				var nonPlatformTileLayerMask = this.tileLayerMask & ~this.platformTileLayerMask;
                // Platform tiles are tested only by the lowest ray, and only when the unit is
                // moving level or down and not ignoring platforms.
                RaycastHitsLength = (i == 0 && !ignorePlatforms && deltaMovement.y <= 0) ? 
							Physics2D.RaycastNonAlloc(ray, rayDirection, RaycastHits, rayDistance, this.tileLayerMask) :
							Physics2D.RaycastNonAlloc(ray, rayDirection, RaycastHits, rayDistance, nonPlatformTileLayerMask);
				
				bool reachedSkin = false;
                for (int j = 0, hitLength = RaycastHitsLength; j < hitLength; j++) {
					RaycastHit2D hit = RaycastHits[j];
					// Skips colliders marked as triggers, whether by Unity or by a MatchCollider's
					// IsTrigger, and checks the next hit.
					if (hit.collider.isTrigger || (hit.collider.GetComponent<MatchCollider>()?.IsTrigger ?? false)) {
						continue;
					}

					// Clips the move to the hit minus the skin: moving right by 0.05 with a wall
					// 0.03 away gives delta.x 0.029, and later rays shrink to 0.03, so they can
					// only find nearer walls.
					deltaMovement.x = hit.point.x - ray.x;
					rayDistance = Mathf.Abs(deltaMovement.x);
					if (isGoingRight) {
						deltaMovement.x -= SkinSize;
					}
                    else {
						deltaMovement.x += SkinSize;
					}

					// Once the box is within the skin of a wall, no later ray can shorten the
					// move, so casting stops.
					reachedSkin = rayDistance < SkinSize;
					break;
				}

				if (reachedSkin) {
					break;
				}
			}
		}

		private void MoveVertically(ref Vector2 deltaMovement, bool ignorePlatforms) {
			// A zero vertical delta counts as downward, so a unit with no vertical motion still
			// casts short downward rays and can report IsGrounded.
			bool isGoingUp = deltaMovement.y > 0;
			float rayDistance = Mathf.Abs(deltaMovement.y) + SkinSize;
			Vector3 rayDirection = isGoingUp ? Vector2.up : -Vector2.up;
			Vector3 rayOrigin = isGoingUp ? raycastOrigins.TopLeft : raycastOrigins.BottomLeft;
			rayOrigin.x += deltaMovement.x;
			var tileLayerMask = this.tileLayerMask;
			// Platforms are left out when moving up, so units can jump through them from below.
			if (isGoingUp || ignorePlatforms) {
				tileLayerMask = tileLayerMask & ~platformTileLayerMask;
			}
			for (int i = 0; i < TotalVerticalRays; i++) {
                Vector2 ray = new Vector2(rayOrigin.x + i * horizontalDistanceBetweenRays, rayOrigin.y);
                RaycastHitsLength = Physics2D.RaycastNonAlloc(ray, rayDirection, RaycastHits, rayDistance, tileLayerMask);

				bool reachedSkin = false;
				for (int j = 0, hitLength = RaycastHitsLength; j < hitLength; j++) {
					RaycastHit2D hit = RaycastHits[j];
					if (hit.collider.isTrigger || (hit.collider.GetComponent<MatchCollider>()?.IsTrigger ?? false)) {
						continue;
					}

                    deltaMovement.y = hit.point.y - ray.y;
					rayDistance = Mathf.Abs(deltaMovement.y);
					if (isGoingUp) {
						deltaMovement.y -= SkinSize;
						HitCeiling = true;
					}
                    else {
						deltaMovement.y += SkinSize;
						IsGrounded = true;
					}

					reachedSkin = rayDistance < SkinSize;
					break;
				}

				if (reachedSkin) {
					break;
				}
			}
		}

		private struct DVUnitRaycastOrigins {
			public Vector3 TopLeft, BottomRight, BottomLeft;
		}
	}
}
