/*
 * Moves a tiled background sprite layer with the camera to give a parallax effect. Awake creates
 * the renderer, Init sets the sprite, camera and layer index and subscribes to the camera's
 * ViewUpdated event, and Start widens the tile unless x looping is off. On every view update
 * ApplyParallax positions the layer. Horizontally it either follows scaled camera motion and wraps
 * by one tile width, or it sits at a point set by where the camera is within the world bounds.
 * Vertically it always uses the world-bounds method. OnDestroy removes the subscription that Init
 * added.
 */
using VALVOLIX;
using UnityEngine;

namespace Torvovik.Client
{
	public class Background : MonoBehaviour
	{
		/// <summary>
		/// Base share of the camera's x motion that the layer follows; ApplyParallax adds 0.025 per
		/// index, so a layer with index 2 follows 0.85 of it.
		/// </summary>
		private const float ParallaxSpeedHorizontal = 0.8f;

		private DVCamera2D cam;
		private int index;

		private SpriteRenderer SpriteRenderer { get; set; }
		private Vector2 lastCamPosition;

		private void Awake()
		{
			// The renderer has to exist before Init runs, because Init assigns its sprite; Tiled
			// draw mode lets Start widen the sprite by changing size without stretching it.
			SpriteRenderer = gameObject.AddComponent<SpriteRenderer>();
			SpriteRenderer.drawMode = SpriteDrawMode.Tiled;
		}

		private const float IndexOffset = 1.5f;

		private float initialWidth;
		private bool disableXLoop;

		/// <summary>
		/// Triples the tiled width and keeps the original width in initialWidth, which leaves one
		/// spare tile width on each side for the wrap step in ApplyParallax.
		/// </summary>
		private void Start()
		{
			if (!disableXLoop)
			{
				Vector2 size = SpriteRenderer.size;
				initialWidth = size.x;
				size.x *= 3f;
				SpriteRenderer.size = size;
			}
		}

		private void OnDestroy()
		{
			// Relies on Init having set cam, since the subscription is made there.
			cam.ViewUpdated -= OnViewUpdated;
		}

		private void OnViewUpdated()
		{
			ApplyParallax();
		}

		public void Init(Sprite sprite, DVCamera2D cam, int index, bool disableXLoop)
		{
			SpriteRenderer.sprite = sprite;
			this.cam = cam;
			this.index = index;
			this.disableXLoop = disableXLoop;

			// A higher index gives a lower sorting order, so deeper layers draw behind: index 0
			// gets 255 and index 3 gets 252.
			SpriteRenderer.sortingOrder = 255 - index;
			cam.ViewUpdated += OnViewUpdated;
		}

		private void ApplyParallax()
		{
			Vector2 camPosition = cam.transform.position;
			Vector2 movement = lastCamPosition - camPosition;

			Vector2 position = new Vector2(transform.position.x, 0f);

			if (disableXLoop)
			{
				position.x = GetPercentageHorizontalParallax();
			}
			else
			{
				// With index 2, a camera move of +10 on x gives movement.x of -10, so the layer
				// moves +8.5. When the camera gets more than initialWidth from the layer's centre,
				// the layer jumps one width toward it; with initialWidth 20 and a gap of 25, it
				// adds 20, and the tiling hides the jump.
				position.x -= movement.x * (ParallaxSpeedHorizontal + index * 0.025f);
				float x = camPosition.x - position.x;
				if (Mathf.Abs(x) > initialWidth)
				{
					position.x += initialWidth * Mathf.Sign(x);
				}
			}

			position.y = GetPercentageVerticalParallax();
			transform.position = position;

			lastCamPosition = camPosition;
		}

		private float GetPercentageHorizontalParallax()
		{
			// Doubles the x scale when Screen.width / 32 is larger than the sprite's width.
			transform.localScale = new Vector3(Screen.width / 32f > SpriteRenderer.size.x ? 2 : 1, 1, 1);
			Vector2 camPosition = cam.transform.position;
			float camPercentageX = (camPosition.x - cam.WorldBounds.x) / (cam.WorldBounds.width - cam.WorldBounds.x);
			float heightOffset = cam.GetOrthographicSize(Screen.height) - cam.cam.orthographicSize;
			float offsetX =
				(SpriteRenderer.size.x * transform.localScale.x - Screen.width / 32f) /
				2f + heightOffset - index * IndexOffset;
			// When camPercentageX is 0 the layer sits offsetX to the right of the camera, and when
			// it is 1 the layer sits offsetX to the left, with a linear shift in between.
			float distanceLeft = offsetX * (1 - camPercentageX);
			float distanceRight = offsetX * camPercentageX;
			return camPosition.x + distanceLeft - distanceRight;
		}

		private float GetPercentageVerticalParallax()
		{
			// Keeps the x scale from the horizontal pass and applies the same rule on y, using
			// screen height and the vertical world bounds.
			transform.localScale = new Vector3(transform.localScale.x, Screen.height / 32f > SpriteRenderer.size.y ? 2 : 1, 1);
			Vector2 camPosition = cam.transform.position;
			float camPercentageY = (camPosition.y - cam.WorldBounds.y) / (cam.WorldBounds.height - cam.WorldBounds.y);
			float heightOffset = cam.GetOrthographicSize(Screen.height) - cam.cam.orthographicSize;
			float offsetY =
				(SpriteRenderer.size.y * transform.localScale.y - Screen.height / 32f) /
				2f + heightOffset - index * IndexOffset;
			float distanceLeft = offsetY * (1 - camPercentageY);
			float distanceRight = offsetY * camPercentageY;
			return camPosition.y + distanceLeft - distanceRight;
		}
	}
}
