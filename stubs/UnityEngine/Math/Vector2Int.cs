// Stand-in for Unity's UnityEngine.Vector2Int (2D integer vector).
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Vector2Int has more members than these.
    /// </summary>
    public struct Vector2Int
    {
        public int x { get; set; }
        public int y { get; set; }

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
    }
}
