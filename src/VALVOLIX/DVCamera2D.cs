/*
 * Drives a 2D orthographic camera. It sizes the view from the screen height and a zoom scale,
 * limits where the camera may look to a padded world rectangle, and eases the camera toward the
 * requested point. UpdateOrthographicSize recomputes the size, then the bounds, then re-views the
 * current destination, so a resize or zoom keeps the camera inside the new limits. Listeners get
 * SizeChanged after each resize and ViewUpdated after each view step. Awake exposes the single
 * instance through the static Instance.
 */
using UnityEngine;

namespace VALVOLIX {
    public delegate void DVCamera2DViewUpdated();
    public delegate void DVCamera2DSizeChanged(int screenWidth, int screenHeight);

    public class DVCamera2D : MonoBehaviour {
        public static DVCamera2D Instance { get; private set; }

        public Camera cam;

        public int Scale { get; private set; }

        private Rect Bounds { get; set; }
        public Rect WorldBounds { get; private set; }

        private Rect rawBounds;

        private const int CameraPadding = 5;

        private const float ViewSmoothTime = 0.1f;


        public event DVCamera2DViewUpdated ViewUpdated;
        public event DVCamera2DSizeChanged SizeChanged;

        public void SetWorldBounds(Rect bounds) {
            rawBounds = bounds;
            // Shift the origin out by the padding and grow width and height by it; e.g. raw
            // (0,0,100,50) becomes (-5,-5,105,55).
            bounds.Set(bounds.x - CameraPadding, bounds.y - CameraPadding, bounds.width + CameraPadding, bounds.height + CameraPadding);
            Bounds = bounds;
            var screenSize = ScreenSizeInWorldCoords;
            float w = screenSize.x * 0.5f;
            float h = screenSize.y * 0.5f;
            // WorldBounds keeps the lowest allowed camera centre in x/y and the highest in
            // width/height, inset by half the visible area; with that padded rect and a 20x10
            // world-unit view it is (5,0,95,50).
            WorldBounds = new Rect(w + Bounds.x, h + Bounds.y, Bounds.width - w, Bounds.height - h);
            View(viewDestination);
        }

        private void Reset() {
            cam = GetComponent<Camera>();
        }

        private void Awake() {
            Instance = this;
            // A z of -10 persists because View only ever changes x and y.
            viewDestination = new Vector3(0, 0, -10);
            UpdateOrthographicSize(Screen.width, Screen.height);
        }

        public void UpdateOrthographicSize(int screenWidth, int screenHeight, int scale = 1) {
            // Scale is limited to 1..5, so 0 becomes 1 and 7 becomes 5.
            scale = Mathf.Clamp(scale, 1, 5);
            Scale = scale;
            cam.orthographicSize = GetOrthographicSize(screenHeight, scale);
            SetWorldBounds(rawBounds);
            SizeChanged?.Invoke(screenWidth, screenHeight);
            Torvovik.Settings.ChangeWorldScale(scale);
        }

        public void UpdateOrthographicScale(int scale = 1) {
            UpdateOrthographicSize(Screen.width, Screen.height, scale);
        }

        public float GetOrthographicSize(float screenHeight, int scale = 1) {
            // 32 screen pixels per world unit at scale 1, halved because orthographicSize is half
            // the view height; 1080 pixels gives 16.875, or 8.4375 at scale 2.
            return screenHeight / 2f / 32f / scale;
        }

        private Vector3 viewDestination;
        private Vector3 viewVelocity;

        private void View(float x, float y) {
            viewDestination.x = x;
            viewDestination.y = y;
            ApplyBounds();
            // Each call moves one smoothing step toward the clamped destination, so the camera
            // only settles there if View keeps being called.
            cam.transform.position = Vector3.SmoothDamp(cam.transform.position, viewDestination, ref viewVelocity, ViewSmoothTime);
            ViewUpdated?.Invoke();
        }

        public void View(Vector2 vec) {
            View(vec.x, vec.y);
        }


        private void ApplyBounds() {
            // Nothing is clamped while WorldBounds is still the default empty rect.
            if(WorldBounds == default) {
                return;
            }

            if(viewDestination.x < WorldBounds.x) {
                viewDestination.x = WorldBounds.x;
            } else if(viewDestination.x > WorldBounds.width) {
                viewDestination.x = WorldBounds.width;
            }

            if(viewDestination.y < WorldBounds.y) {
                viewDestination.y = WorldBounds.y;
            } else if(viewDestination.y > WorldBounds.height) {
                viewDestination.y = WorldBounds.height;
            }
        }

        public Vector2 ScreenSizeInWorldCoords {
            get {
                Vector3 lowerLeft = cam.ViewportToWorldPoint(new Vector3(0, 0, cam.nearClipPlane));
                Vector3 upperRight = cam.ViewportToWorldPoint(new Vector3(1, 1, cam.nearClipPlane));
                Vector3 lowerRight = cam.ViewportToWorldPoint(new Vector3(1, 0, cam.nearClipPlane));
                // Width is measured along the bottom edge and height along the right edge, both at
                // the near clip plane.
                float width = (lowerRight - lowerLeft).magnitude;
                float height = (upperRight - lowerRight).magnitude;
                return new Vector2(width, height);
            }
        }
    }
}
