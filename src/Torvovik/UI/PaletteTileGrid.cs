/*
 * Holds one palette grid's footprint and heading; Init sizes cells at 32 pixels per tile plus 4,
 * so a 2 by 1 tile gets 68 by 36 cells.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class PaletteTileGrid : MonoBehaviour
    {
        public Text text;
        public GridLayoutGroup gridLayoutGroup;

        public int Width { get; private set; }
        public int Height { get; private set; }

        public void Init(int width, int height)
        {
            Width = width;
            Height = height;
            gridLayoutGroup.cellSize = new Vector2(width * 32 + 4, height * 32 + 4);
        }
    }
}
