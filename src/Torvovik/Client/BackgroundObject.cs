/*
 * Moves a decorative sprite that shifts against camera motion and also drifts at its own speed.
 * Init sets the sprite, the camera and a drift speed, and the owner then calls OnViewChanged with
 * the elapsed time on each view change.
 */
using VALVOLIX;
using UnityEngine;

namespace Torvovik.Client
{
	public class BackgroundObject : MonoBehaviour
	{
		private const float ParallaxSpeedHorizontal = 0.7f;
		private const float ParallaxSpeedVertical = 0.9f;

		private DVCamera2D cam;
		private Vector2 lastCamPosition;

		public Vector3 MovementSpeed { get; private set; }

		public SpriteRenderer SpriteRenderer { get; private set; }
		public Sprite Sprite { get; private set; }

		private void Awake()
		{
			SpriteRenderer = gameObject.AddComponent<SpriteRenderer>();
		}

		public void Init(Sprite sprite, DVCamera2D cam)
		{
			SpriteRenderer.sprite = Sprite = sprite;
			this.cam = cam;
			lastCamPosition = new Vector2(this.cam.transform.position.x, 500f);
			// Drift on x scales with the sprite's diagonal: bounds of 30 by 40 give a magnitude of
			// 50, so the sprite drifts 1.25 units per second.
			MovementSpeed = new Vector3(sprite.bounds.size.magnitude / 40f, 0f);
		}

		public void OnViewChanged(float deltaTime)
		{
			ApplyParallax();

			transform.position += MovementSpeed * deltaTime;
		}

		private void ApplyParallax()
		{
			Vector2 camPosition = cam.transform.position;
			Vector2 movement = lastCamPosition - camPosition;

			// If the camera moves +10 on x, the object moves +7, so on screen it slides back by 3.
			transform.position -= new Vector3(movement.x * ParallaxSpeedHorizontal, movement.y * ParallaxSpeedVertical);

			lastCamPosition = camPosition;
		}
	}
}
