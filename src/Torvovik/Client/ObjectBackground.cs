/*
 * Scrolls decorative sprites across the background. Every 30 to 40 seconds of camera view updates,
 * it spawns a random sprite just past the left edge of the view, at a random height within half a
 * screen of MiddleY. It removes the sprite once it has passed the right edge by its own width. All
 * the work happens in the camera's ViewUpdated and SizeChanged callbacks, so Init must be called
 * with the camera before anything spawns; OnDestroy detaches those callbacks again.
 */
using System.Collections.Generic;
using VALVOLIX;
using UnityEngine;

namespace Torvovik.Client
{
    public class ObjectBackground : MonoBehaviour
    {
        private Sprite[] sprites;
        private DVCamera2D cam;
        private readonly List<BackgroundObject> backgroundObjects = new List<BackgroundObject>();

        private const float MinSpawnInterval = 30f, MaxSpawnInterval = 40f;

        private float spawnInterval;
        private float time;
        private float screenLeft;
        private float screenRight;
        private float halfScreenSizeY;
        public const float MiddleY = 500f;

        private int spawned;

        public void Init(Sprite[] sprites, DVCamera2D cam)
        {
            this.sprites = sprites;
            this.cam = cam;

            OnSizeChanged(Screen.width, Screen.height);

            cam.ViewUpdated += OnViewUpdated;
            cam.SizeChanged += OnSizeChanged;
            
            RandomizeSpawnInterval();

            // Adding an offset to spawn a BackgroundObject earlier
            time += 400f;
        }

        private void OnDestroy()
        {
            cam.ViewUpdated -= OnViewUpdated;
            cam.SizeChanged -= OnSizeChanged;
        }

        private void RandomizeSpawnInterval()
        {
            spawnInterval = Random.Range(MinSpawnInterval, MaxSpawnInterval);
        }
        
        private void OnViewUpdated()
        {
            time += Time.deltaTime;

            screenLeft = cam.cam.ViewportToWorldPoint(new Vector3(0f, 0f, cam.cam.nearClipPlane)).x;
            screenRight = cam.cam.ViewportToWorldPoint(new Vector3(1f, 0f, cam.cam.nearClipPlane)).x;

            if (time >= spawnInterval)
            {
                time -= spawnInterval;

                BackgroundObject backgroundObject = Spawn();
                backgroundObject.OnViewChanged(time);

                RandomizeSpawnInterval();
            }

            // Walks backwards so that RemoveAt does not skip the element after a removed one.
            for (int i = backgroundObjects.Count - 1; i >= 0; i--)
            {
                BackgroundObject backgroundObject = backgroundObjects[i];
                backgroundObject.OnViewChanged(Time.deltaTime);

                if (backgroundObject.transform.position.x > screenRight + backgroundObject.Sprite.bounds.size.x)
                {
                    Destroy(backgroundObject.gameObject);
                    backgroundObjects.RemoveAt(i);
                }
            }
        }

        private void OnSizeChanged(int width, int height)
        {
            halfScreenSizeY = cam.ScreenSizeInWorldCoords.y * 0.5f;
        }

        private BackgroundObject Spawn()
        {
            BackgroundObject backgroundObject = new GameObject("BackgroundObject").AddComponent<BackgroundObject>();
            backgroundObject.transform.SetParent(transform, false);

            Sprite sprite = sprites[UnityEngine.Random.Range(0, sprites.Length)];
            backgroundObject.Init(sprite, cam);
            backgroundObject.transform.position = new Vector3(screenLeft - sprite.bounds.size.x, MiddleY + UnityEngine.Random.Range(-halfScreenSizeY, halfScreenSizeY));
            
            // Faster objects sort in front, and the spawn count modulo 10 separates objects with
            // equal speeds. For example, speed 0.5 on the 13th spawn gives 50 + 2 = 52.
            backgroundObject.SpriteRenderer.sortingOrder = (int) (backgroundObject.MovementSpeed.x * 100f) + (spawned % 10);
            
            backgroundObjects.Add(backgroundObject);
            spawned++;
            
            return backgroundObject;
        }
    }
}
