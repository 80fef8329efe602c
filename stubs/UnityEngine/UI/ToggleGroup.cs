// Stand-in for Unity's UnityEngine.UI.ToggleGroup: the toggles that name it as their group; one turned on turns the others off (Toggle).
namespace UnityEngine.UI
{
    public class ToggleGroup : MonoBehaviour
    {
    }
}
