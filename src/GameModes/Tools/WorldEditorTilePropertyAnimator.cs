/*
 * Animates a sprite button: Update adds the elapsed time and passes the total to Animator.Sync, so
 * Animator must be assigned whenever the component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using VALVOLIX;

namespace GameModes.Tools
{
    public class WorldEditorTilePropertyAnimator : MonoBehaviour
    {
        private float time;

        public Image Image { get; private set; }
        public Button Button { get; private set; }
        public DVAnimator Animator { get; set; }

        void Awake()
        {
            Image = transform.Find("Image").GetComponent<Image>();
            Button = GetComponent<Button>();
        }

        public void Update()
        {
            time += Time.deltaTime;
            Animator.Sync(time);
        }
    }
}
