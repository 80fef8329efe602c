/*
 * Rebuilds the class cards every time the menu is shown. It creates one card per class, with the
 * id 0 class placed last, and then scrolls to the top.
 */
using VALVOLIX;
using Data;
using Units;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
	public class ClassesMenuUI : MonoBehaviour
	{
		public ScrollRect classBoxesScrollRect;
		public RectTransform classBoxes;
		public GameObject classBox;

		public void Show()
		{
			foreach (Transform transform in classBoxes)
			{
				Destroy(transform.gameObject);
			}

			PlayerClassDatum testClassDatum = null;
			
			foreach (var classDatum in PlayerDatum.Instance.Classes)
			{
				if (classDatum.Id == 0)
				{
					// If several classes have id 0, only the last one is kept and shown.
					testClassDatum = classDatum;
					continue;
				}
				
				InstantiateClass(classDatum);
			}
			
			if (testClassDatum != null)
			{
				InstantiateClass(testClassDatum);
			}

			// A normalized position of 1 is the top of the scroll view.
			classBoxesScrollRect.verticalNormalizedPosition = 1;
		}

		private void InstantiateClass(PlayerClassDatum playerClassDatum)
		{
			Instantiate(classBox, classBoxes).GetComponent<ClassBoxUI>().Init(playerClassDatum, UserAuthDatumHolder.UserAuthDatum.UserDatum.ClassId);
		}
	}
}
