/*
 * Holds the root UI. On Awake it registers itself as the singleton, finds the scene's EventSystem,
 * creates an input navigator bound to it and a GUIToggler, then moves itself under
 * GUIToggler.GUIHolder. LoadingScreen reads and sets the loading screen object's active state, and
 * GameFocused follows application focus, starting as true.
 */
using System;
using VALVOLIX;
using VALVOLIX.UI;
using Torvovik.Network;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace Torvovik.UI {
	public class MainUI : MonoBehaviour {
		public static MainUI Instance {
			get;
			private set;
		}
		public EventSystem EventSystem {
			get;
			private set;
		}
		
		public GameObject loadingScreen;
		public GameObject loginMenuUIResource, worldMenuUIResource, worldUIResource, screenSpaceWorldUIResource, popupUIResource;
		public Transform popupsHolder, tooltipsHolder;
		[HideInInspector]
		public GameObject worldUI;
		[HideInInspector]
		public ScreenSpaceWorldUI screenSpaceWorldUI;

		void Awake() {
			Instance = this;

			EventSystem = FindObjectOfType<EventSystem>();

			new GameObject("InputNavigatorUI", typeof(InputNavigatorUI)).GetComponent<InputNavigatorUI>().eventSystem = EventSystem;

			new GameObject("GUIToggler").AddComponent<GUIToggler>();

			transform.SetParent(GUIToggler.GUIHolder.transform, false);
		}

		public static bool LoadingScreen {
			// Uses activeInHierarchy, so the screen reads as hidden if any parent is inactive.
			get => Instance.loadingScreen.activeInHierarchy;
			set => Instance.loadingScreen.SetActive(value);
		}
		public static bool GameFocused { get; private set; } = true;

		void OnApplicationFocus(bool hasFocus) {
			GameFocused = hasFocus;
		}

		public bool IsPointerOverUI => EventSystem.IsPointerOverGameObject();
	}
}
