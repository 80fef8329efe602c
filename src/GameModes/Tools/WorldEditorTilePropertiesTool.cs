/*
 * Builds and runs the tile properties panel of the world editor and handles mouse-wheel cycling of
 * a tile's variation, rotation and color. UpdateProperties picks the tiles to edit, either the
 * current selection or the brush tile of the Tile and Fill tools. It keeps only the property names
 * that every picked tile offers and creates one widget per name. Each widget's setter writes into
 * the tile's Properties and then calls SetDirtyTile, which marks placed tiles dirty, refreshes the
 * brush preview and shows the reset button. selectedTileBases is shared state: it is replaced on
 * each UpdateProperties call and captured by every widget callback built from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.UI;
using VALVOLIX.Utils;
using Torvovik;
using Torvovik.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GameModes.Tools {
	using Tiles;

	/// <summary>
	/// Holds the tiles picked by the last UpdateProperties call, which the widget callbacks and the
	/// shared setters read afterwards.
	/// </summary>
	public class WorldEditorTilePropertiesTool {
		private WorldEditorTools Tools { get; }
		/// <summary>
		/// Shown in place of the Variation and Color widgets when the selection mixes different
		/// tile ids.
		/// </summary>
		private const string NoMultiEditText = "property cannot be multi-edited";
		private List<DVTileBase> selectedTileBases;
		private DVTileWorld World { get; }

		public WorldEditorTilePropertiesTool(WorldEditorTools tools) {
			Tools = tools;
			World = tools.World;
		}

		/// <summary>
		/// Returns true only when at least one editable widget was built. It returns false with no
		/// selection outside the Tile and Fill tools, when a picked tile has nothing editable, or
		/// when the picked tiles share no property.
		/// </summary>
		public bool UpdateProperties() {
			// Hidden on every rebuild; SetDirtyTile shows it again once an edit is made in Tile or
			// Fill mode.
			Tools.EditorUI.resetTilePropertiesButton.gameObject.SetActive(false);

			if(Tools.SelectTool.SelectedTiles.Count != 0) {
				// Layer preference: a selection made only of layer-2 tiles is used as is.
				// Otherwise layer-1 tiles win, and failing those, all non-layer-2 tiles are used.
				// For example, tiles on layers 1, 2 and 3 give only the layer-1 tiles, and tiles
				// on layers 2 and 3 give only the layer-3 ones.
				if(Tools.SelectTool.SelectedTiles.All(t => t.Layer == 2)) {
					selectedTileBases = Tools.SelectTool.SelectedTiles.Select(t => t.TileBase).ToList();
				}
				else if(Tools.SelectTool.SelectedTiles.Any(t => t.Layer == 1)) {
					selectedTileBases = Tools.SelectTool.SelectedTiles.Where(t => t.Layer == 1).Select(t => t.TileBase).ToList();
				}
				else {
					selectedTileBases = Tools.SelectTool.SelectedTiles.Where(t => t.Layer != 2).Select(t => t.TileBase).ToList();
				}
			}
			else if(Tools.EditorState.EditTool == EditTool.Tile || Tools.EditorState.EditTool == EditTool.Fill) {
				// The brush tile may have no Properties yet; they are seeded from its parameters
				// so the widgets have values to read and write.
				if(Tools.EditorState.TileToolTile.Properties == null) {
					Tools.EditorState.TileToolTile.SetPropertiesFromParameters();
					Tools.EditorState.TileToolTile.GetOrCreateProperties();
				}
				selectedTileBases = new List<DVTileBase>{Tools.EditorState.TileToolTile};
			}
			else {
				return false;
			}

			// Maps each property name to the number of picked tiles that offer it; selectedTileIds
			// collects the distinct tile ids.
			var allProperties = new Dictionary<string, int>();
			var selectedTileIds = new List<int>();
			if(!GetAllProperties(allProperties, selectedTileIds)) {
				return false;
			}

			var commonProps = GetAllCommonProperties(allProperties);
			return commonProps.Count != 0 && UpdateProperties(selectedTileIds, commonProps);
		}

		/// <summary>
		/// PoolAll runs first so widgets from the previous selection are cleared before the new
		/// ones are created. The header reads like "Selected: [Name]x3" when all tiles share one
		/// id, and like "Selected: 3" otherwise.
		/// </summary>
		private bool UpdateProperties(List<int> selectedTileIds, List<string> commonProps) {
			WorldEditorTilePropertiesManager.PoolAll();
			Tools.EditorUI.tilePropertiesSelectedText.text = string.Format("Selected: {0}{1}",
				(selectedTileIds.Count == 1 ? "[" + Data.TileData.Get(selectedTileBases[0].Id).Name + "]x" : ""), selectedTileBases.Count);

			bool anyEditable = false;
			for(int i = 0, iLen = commonProps.Count; i < iLen; i++) {
				// Uses |= rather than || so every property widget is still built after the first
				// editable one is found.
				anyEditable |= UpdateProperty(commonProps, i, selectedTileIds);
			}

			return anyEditable;
		}

		/// <summary>
		/// Keeps the names whose count equals the number of picked tiles, meaning names that every
		/// tile offers. With 3 tiles, a rotation count of 3 is kept and a color count of 2 is
		/// dropped.
		/// </summary>
		private List<string> GetAllCommonProperties(Dictionary<string, int> props) {
			var commonProps = new List<string>();
			foreach(var pair in props) {
				if(pair.Value == selectedTileBases.Count) {
					commonProps.Add(pair.Key);
				}
			}
			return commonProps;
		}

		/// <summary>
		/// Counts a name once for each tile that lists it. The pseudo-property "variation" is
		/// counted for tiles that pass IsVariationEditable. Returns false as soon as a tile has
		/// neither, and the caller then shows no panel.
		/// </summary>
		private bool GetAllProperties(Dictionary<string, int> props, List<int> selectedTileIds) {
			foreach(var tile in selectedTileBases) {
				bool isVariationEditable = false;
				if(IsVariationEditable(tile)) {
					if(!props.ContainsKey("variation")) {
						props["variation"] = 0;
					}
					props["variation"]++;
					isVariationEditable = true;
				}

				if(tile.Parameters.EditableProperties != null) {
					foreach(string property in tile.Parameters.EditableProperties) {
						if(!props.ContainsKey(property)) {
							props[property] = 0;
						}
						props[property]++;
					}
				}
				else if(!isVariationEditable) {
					return false;
				}

				if(!selectedTileIds.Contains(tile.Parameters.TileId)) {
					selectedTileIds.Add(tile.Parameters.TileId);
				}
			}
			return true;
		}

		/// <summary>
		/// A tile's variation can be picked only when it has an animator and none of the listed
		/// flags or effects apply. The same test gates mouse-wheel variation cycling in
		/// ScrollVariation.
		/// </summary>
		private static bool IsVariationEditable(DVTileBase tile) {
			return tile.Parameters.Animator != null && !tile.Parameters.Wirable &&
				!tile.Parameters.Wire && !tile.Parameters.Smart && !tile.Parameters.HasManyParts &&
				!tile.Parameters.Spawner && tile.Parameters.Effect != Data.TileEffect.HIGH_JUMP_FALL &&
				tile.Parameters.Effect != Data.TileEffect.INTERACT_TRIGGER && tile.Parameters.Effect != Data.TileEffect.CHECKPOINT;
		}

		/// <summary>
		/// Builds the widget for one common property by its name. An unknown name is logged,
		/// counted as not editable and gets no widget.
		/// </summary>
		private bool UpdateProperty(List<string> commonProps, int propIndex, List<int> selectedTileIds) {
			bool isEditableProperty = true;
			string prop = commonProps[propIndex];
			IWorldEditorTileProperty property = null;
			string tooltipText = null;

			switch(prop) {
				case "variation":
					property = VariationProperty(selectedTileIds, ref isEditableProperty, out tooltipText);
					break;

				case "color":
					property = ColorProperty(selectedTileIds, ref isEditableProperty, out tooltipText);
					break;

				case "rotation":
					property = RotationProperty(out tooltipText);
					break;

				case "flip_x":
					property = FlipXProperty(out tooltipText);
					break;

				case "invisible":
					property = InvisibleProperty(out tooltipText);
					break;

				case "triggered":
					property = TriggeredProperty(out tooltipText);
					break;

				case "wire_on_power":
					property = WireOnPowerProperty(out tooltipText);
					break;

				case "wire_off_power":
					property = WireOffPowerProperty(out tooltipText);
					break;

				case "required_wire_power":
					property = RequiredWirePowerProperty(out tooltipText);
					break;

				case "reversed_wire_power":
					property = ReversedWirePowerProperty(out tooltipText);
					break;

				case "decay":
					property = DecayProperty(out tooltipText);
					break;

				case "decay_delay":
					property = DecayDelayProperty(out tooltipText);
					break;

				case "decay_on":
					property = DecayOnProperty(out tooltipText);
					break;

				case "decay_on_delay":
					property = DecayOnDelayProperty(out tooltipText);
					break;

				case "wire_on_duration":
					property = WireOnDurationProperty(out tooltipText);
					break;

				case "wire_off_duration":
					property = WireOffDurationProperty(out tooltipText);
					break;

				case "wire_duration_offset":
					property = WireDurationOffsetProperty(out tooltipText);
					break;

				case "wire_buffer_on_power_multiplier":
					property = WireBufferOnPowerMultiplierProperty(out tooltipText);
					break;

				case "respawn_time":
					property = RespawnTimeProperty(out tooltipText);
					break;

				case "spawn_delay":
					property = SpawnDelayProperty(out tooltipText);
					break;

				case "spawn_interval":
					property = SpawnIntervalProperty(out tooltipText);
					break;

				case "max_spawned":
					property = MaxSpawnedProperty(out tooltipText);
					break;

				case "tooltip":
					property = TooltipProperty(out tooltipText);
					break;

				default:
					isEditableProperty = false;
					DVConsole.LogWarning("[WorldEditorTools] Unknown editable property: " + prop);
					break;
			}

			if(property != null) {
				// Orders the widgets in the same order as commonProps, since each one is placed at
				// its index.
				property.GameObject.transform.SetSiblingIndex(propIndex);
				AddTooltip(property.GameObject, tooltipText);
			}

			return isEditableProperty;
		}

		private IWorldEditorTileProperty VariationProperty(List<int> selectedTileIds, ref bool isEditableProperty, out string tooltipText) {
			IWorldEditorTileProperty property;
			// Multi-editing is blocked only when the tiles have different ids. Several tiles with
			// one id can still be edited together.
			if(selectedTileBases.Count > 1 && selectedTileIds.Count > 1) {
				property = new WorldEditorTilePropertyLabel("Variation", NoMultiEditText);
				isEditableProperty = false;
			}
			else {
				property = new WorldEditorTilePropertySpriteSelect("Variation", selectedTileBases, selectedTileBases[0].Parameters.Animator.Animations,
					(animator, value) => {animator.Animator.Play((DVAnimationDatum)value);},
					(tile, value, animator) => {
						// The stored index is looked up in the first picked tile's animation
						// array, and the frame is taken from the preview animator the user chose.
						tile.Properties.AnimationIndex = Array.IndexOf(selectedTileBases[0].Parameters.Animator.Animations, animator.Animator.Animation);
						tile.Properties.AnimationFrameIndex = animator.Animator.FrameIndex;
						SetDirtyTile(tile);
					}, true);
				// When the widget reports a SiblingIndex below 2, it is hidden and the property
				// counts as not editable.
				if(((WorldEditorTilePropertySpriteSelect)property).SiblingIndex < 2) {
					property.GameObject.SetActive(false);
					isEditableProperty = false;
				}
			}
			tooltipText = "Select the variation of the tile";
			return property;
		}

		private IWorldEditorTileProperty ColorProperty(List<int> selectedTileIds, ref bool isEditableProperty, out string tooltipText) {
			IWorldEditorTileProperty property;
			if(selectedTileBases.Count > 1 && selectedTileIds.Count > 1) {
				property = new WorldEditorTilePropertyLabel("Color", NoMultiEditText);
				isEditableProperty = false;
			}
			else {
				property = new WorldEditorTilePropertySpriteSelect("Color", selectedTileBases, selectedTileBases[0].Parameters.Colors,
					(animator, value) => {animator.Image.color = ColorUtils.HexToColor(((Data.ItemColorDatum)value).Value);},
					(tile, value, animator) => {
						uint newValue = ((Data.ItemColorDatum)value).Value;
						// Writes and marks the tile dirty only when the color actually changes, so
						// tiles that already have this color stay clean.
						if(tile.Properties.Color != newValue) {
							tile.Properties.Color = newValue;
							SetDirtyTile(tile);
						}
					});
			}
			tooltipText = "Select the color of the tile";
			return property;
		}

		private IWorldEditorTileProperty RotationProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySpriteSelect("Rotation", selectedTileBases, selectedTileBases[0].Parameters.Rotations,
				(animator, value) => {animator.transform.localRotation = Quaternion.Euler(0, 0, (int)value);},
				(tile, value, animator) => {
					tile.Properties.Rotation = (int)value;
					SetDirtyTile(tile);
				});
			tooltipText = "Select the rotation of the tile(s)";
			return property;
		}

		private IWorldEditorTileProperty FlipXProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertyBool("Flip X", selectedTileBases, t => t.Properties.FlipX,
				(tile, state) => {
					tile.Properties.FlipX = state == ToggleState.On;
					SetDirtyTile(tile);
				});
			tooltipText = "Check to flip the tile on X axis";
			return property;
		}

		private IWorldEditorTileProperty InvisibleProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertyBool("Invisible", selectedTileBases, t => t.Properties.Invisible,
				(tile, state) => {
					tile.Properties.Invisible = state == ToggleState.On;
					SetDirtyTile(tile);
				});
			tooltipText = "Check to set the tile invisible";
			return property;
		}

		private IWorldEditorTileProperty TriggeredProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertyBool("Triggered", selectedTileBases, t => t.Properties.Triggered,
				(tile, state) => {
					// A placed tile is toggled through SetTriggered, and the tile's resulting
					// Triggered state is copied back instead of the raw toggle value. This setter
					// calls PropertiesChanged and the preview refresh directly rather than
					// SetDirtyTile, so it neither calls World.Dirty.SetDirty nor shows the reset
					// button.
					bool value = state == ToggleState.On;
					if(tile.Tile != null) {
						tile.Tile.SetTriggered(value, true);
						tile.Properties.Triggered = tile.Tile.Triggered;
						PropertiesChanged(tile.Tile);
					}
					else {
						tile.Properties.Triggered = value;
					}
					UpdateTileMouseOverRenderer(tile);
				});
			tooltipText = "Check to set as triggered by default";
			return property;
		}

		private IWorldEditorTileProperty WireOnPowerProperty(out string tooltipText) {
			// The slider shows the first tile's value. The comparer checks each tile against the
			// first one to see whether all picked tiles hold the same value.
			var property = new WorldEditorTilePropertySlider("ON Power", selectedTileBases, -100, 100,
				tiles => tiles[0].Properties.WireOnPower,
				(tile, value) => {
					tile.Properties.WireOnPower = value;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.WireOnPower == tile.Properties.WireOnPower);
			tooltipText = "How much power it gives when triggered";
			return property;
		}

		private IWorldEditorTileProperty WireOffPowerProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("OFF Power", selectedTileBases, -100, 100,
				tiles => tiles[0].Properties.WireOffPower,
				(tile, value) => {
					tile.Properties.WireOffPower = value;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.WireOffPower == tile.Properties.WireOffPower);
			tooltipText = "How much power it gives when untriggered";
			return property;
		}

		private IWorldEditorTileProperty RequiredWirePowerProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("Required Power", selectedTileBases, -10000, 10000,
				tiles => tiles[0].Properties.RequiredWirePower,
				(tile, value) => {
					tile.Properties.RequiredWirePower = value;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.RequiredWirePower == tile.Properties.RequiredWirePower);
			tooltipText = "Required power to trigger <color=yellow>[more or equal]</color>";
			return property;
		}

		private IWorldEditorTileProperty ReversedWirePowerProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertyBool("Reverse Required Power", selectedTileBases, t => t.Properties.ReversedWirePower,
				(tile, state) => {
					tile.Properties.ReversedWirePower = state == ToggleState.On;
					SetDirtyTile(tile);
				});
			tooltipText = "When checked, <color=teal>Required Power</color> turns into <color=yellow>[less or equal]</color>";
			return property;
		}

		private IWorldEditorTileProperty DecayProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertyBool("Gradual OFF", selectedTileBases, t => t.Properties.Decay,
				(tile, state) => {
					tile.Properties.Decay = state == ToggleState.On;
					SetDirtyTile(tile);
				});
			tooltipText = "When checked, the power gradually changes towards OFF Power instead of being set";
			return property;
		}

		private IWorldEditorTileProperty DecayDelayProperty(out string tooltipText) {
			// The slider works in whole seconds over the stored milliseconds: 2500 ms shows as 2
			// through integer division, and choosing 2 stores 2000. The comparer checks raw
			// milliseconds, so 2500 and 2000 count as different values.
			var property = new WorldEditorTilePropertySlider("OFF Delay", selectedTileBases, 0, 60,
				tiles => tiles[0].Properties.DecayDelayMS / 1000,
				(tile, value) => {
					tile.Properties.DecayDelayMS = value * 1000;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.DecayDelayMS == tile.Properties.DecayDelayMS);
			tooltipText = "Time it takes to untrigger after triggering";
			return property;
		}

		private IWorldEditorTileProperty DecayOnProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertyBool("Gradual ON", selectedTileBases, t => t.Properties.DecayOn,
				(tile, state) => {
					tile.Properties.DecayOn = state == ToggleState.On;
					SetDirtyTile(tile);
				});
			tooltipText = "When checked, the power gradually changes towards ON Power instead of being set";
			return property;
		}

		private IWorldEditorTileProperty DecayOnDelayProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("ON Delay", selectedTileBases, 0, 60,
				tiles => tiles[0].Properties.DecayOnDelayMS / 1000,
				(tile, value) => {
					tile.Properties.DecayOnDelayMS = value * 1000;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.DecayOnDelayMS == tile.Properties.DecayOnDelayMS);
			tooltipText = "Time it takes to trigger after untriggering";
			return property;
		}

		private IWorldEditorTileProperty WireOnDurationProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("ON Duration", selectedTileBases, 1, 60,
				tiles => tiles[0].Properties.WireOnDurationMS / 1000,
				(tile, value) => {
					tile.Properties.WireOnDurationMS = value * 1000;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.WireOnDurationMS == tile.Properties.WireOnDurationMS);
			tooltipText = "Time it stays triggered";
			return property;
		}

		private IWorldEditorTileProperty WireOffDurationProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("OFF Duration", selectedTileBases, 1, 60,
				tiles => tiles[0].Properties.WireOffDurationMS / 1000,
				(tile, value) => {
					tile.Properties.WireOffDurationMS = value * 1000;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.WireOffDurationMS == tile.Properties.WireOffDurationMS);
			tooltipText = "Time it stays untriggered";
			return property;
		}

		private IWorldEditorTileProperty WireDurationOffsetProperty(out string tooltipText) {
			// Unlike the other ...MS sliders, this one stores the slider value with no seconds
			// conversion, so choosing 30 writes 30.
			var property = new WorldEditorTilePropertySlider("Time Offset", selectedTileBases, 0, 60,
				tiles => tiles[0].Properties.WireDurationOffsetMS,
				(tile, value) => {
					tile.Properties.WireDurationOffsetMS = value;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.WireDurationOffsetMS == tile.Properties.WireDurationOffsetMS);
			tooltipText = "Time offset";
			return property;
		}

		/// <summary>
		/// Stored as the raw slider value, in the range -10 to 10.
		/// </summary>
		private IWorldEditorTileProperty WireBufferOnPowerMultiplierProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("ON Power Multiplier", selectedTileBases, -10, 10,
				tiles => tiles[0].Properties.WireBufferOnPowerMultiplier,
				(tile, value) => {
					tile.Properties.WireBufferOnPowerMultiplier = value;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.WireBufferOnPowerMultiplier == tile.Properties.WireBufferOnPowerMultiplier);
			tooltipText = "Multiplies the power it gives while triggered";
			return property;
		}

		private IWorldEditorTileProperty RespawnTimeProperty(out string tooltipText) {
			// Range is 1 to 300 seconds, so a stored value of 300000 ms shows as 300.
			var property = new WorldEditorTilePropertySlider("Respawn Time", selectedTileBases, 1, 300,
				tiles => tiles[0].Properties.RespawnTimeMS / 1000,
				(tile, value) => {
					tile.Properties.RespawnTimeMS = value * 1000;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.RespawnTimeMS == tile.Properties.RespawnTimeMS);
			tooltipText = "Time it takes until it can be interacted with again";
			return property;
		}

		private IWorldEditorTileProperty SpawnDelayProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("Spawn Delay", selectedTileBases, 0, 300,
				tiles => tiles[0].Properties.SpawnDelayMS / 1000,
				(tile, value) => {
					tile.Properties.SpawnDelayMS = value * 1000;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.SpawnDelayMS == tile.Properties.SpawnDelayMS);
			tooltipText = "Time until units start spawning";
			return property;
		}

		private IWorldEditorTileProperty SpawnIntervalProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("Spawn Interval", selectedTileBases, 1, 60,
				tiles => tiles[0].Properties.SpawnIntervalMS / 1000,
				(tile, value) => {
					tile.Properties.SpawnIntervalMS = value * 1000;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.SpawnIntervalMS == tile.Properties.SpawnIntervalMS);
			tooltipText = "Interval of unit spawning";
			return property;
		}

		private IWorldEditorTileProperty MaxSpawnedProperty(out string tooltipText) {
			var property = new WorldEditorTilePropertySlider("Max Spawned", selectedTileBases, 1, 10,
				tiles => tiles[0].Properties.MaxSpawned,
				(tile, value) => {
					tile.Properties.MaxSpawned = value;
					SetDirtyTile(tile);
				},
				(firstTile, tile) => firstTile.Properties.MaxSpawned == tile.Properties.MaxSpawned);
			tooltipText = "Maximum number of units spawned";
			return property;
		}

		private IWorldEditorTileProperty TooltipProperty(out string tooltipText) {
			// A null tooltip shows as empty text. The setter writes the text to every picked tile
			// itself, marking each one dirty.
			var property = new WorldEditorTilePropertyInputArea("Tooltip", selectedTileBases, tiles => tiles[0].Properties.Tooltip ?? "", s => {
				foreach(var tile in selectedTileBases) {
					tile.Properties.Tooltip = s;
					SetDirtyTile(tile);
				}
			});
			tooltipText = "Text to be displayed when near tile";
			return property;
		}

		/// <summary>
		/// The brush tile has no placed Tile, so only the preview is refreshed for it. Placed tiles
		/// are also marked dirty and flagged as a world change.
		/// </summary>
		private void SetDirtyTile(DVTileBase tile) {
			if(tile.Tile != null) {
				World.Dirty.SetDirty(tile.Tile);
				PropertiesChanged(tile.Tile);
			}
			UpdateTileMouseOverRenderer(tile);

			if(Tools.EditorState.EditTool == EditTool.Tile || Tools.EditorState.EditTool == EditTool.Fill) {
				Tools.EditorUI.resetTilePropertiesButton.gameObject.SetActive(true);
			}
		}

		private void UpdateTileMouseOverRenderer(DVTileBase tile) {
			// Only the Tile and Fill tools show the brush preview, so the preview is
			// re-initialised only in those modes.
			if(Tools.EditorState.EditTool == EditTool.Tile || Tools.EditorState.EditTool == EditTool.Fill) {
				Tools.EditorUI.TileMouseOverRenderer.Init(tile.Parameters, tile.Properties, 0xCC);
			}
		}

		private void PropertiesChanged(DVTile tile) {
			World.Dirty.SetDirtyWorldChanged(tile);
		}

		/// <summary>
		/// Reuses an existing TooltipUI on the widget when there is one, otherwise adds one. It
		/// then places the tooltip below the widget.
		/// </summary>
		private void AddTooltip(GameObject go, string text = null) {
			var tooltip = go.GetComponent<TooltipUI>() ?? go.AddComponent<TooltipUI>();
			tooltip.offset = new Vector2(0, -16);
			tooltip.pivot = new Vector2(0.5f, 1);
			tooltip.SetText(text);
		}

		/// <summary>
		/// Variation cycling is tried for every tile. Rotation and color are tried only when
		/// EditableProperties exists, because both helpers call Contains on that list.
		/// </summary>
		public void Scroll(DVTileBase tile) {
			ScrollVariation(tile);

			if(tile.Parameters.EditableProperties != null) {
				ScrollRotation(tile);
				ScrollColor(tile);
			}
		}

		private void ScrollVariation(DVTileBase tile) {
			if(IsVariationEditable(tile)) {
				var properties = tile.GetOrCreateProperties();
				int animIndex = properties.AnimationIndex;
				// An index of -1 is treated as the first animation.
				if(animIndex == -1) {
					animIndex = 0;
				}
				var animations = tile.Parameters.Animator.Animations;
				// Scrolling down steps +1; scrolling up adds Length-1, which wraps like -1 without
				// going negative. With 4 animations, scrolling up from 0 gives (0+3)%4 = 3.
				animIndex = (animIndex + (TorvovikInput.ScrollDown ? 1 : animations.Length - 1)) % animations.Length;
				properties.AnimationIndex = animIndex;
				var animation = tile.Parameters.Animator.Animations[animIndex];
				// Frames are stepped only when both the animator and the chosen animation have a
				// speed of 0. The current frame index is stepped modulo the new animation's frame
				// count.
				if(tile.Parameters.Animator.SpeedMS == 0 && animation.SpeedMS == 0) {
					int[] frames = animation.Frames;
					int newFrameIndex = (properties.AnimationFrameIndex + (TorvovikInput.ScrollDown ? 1 : frames.Length - 1)) % frames.Length;
					properties.AnimationFrameIndex = newFrameIndex;
				}
				SetDirtyTile(tile);
			}
		}

		private void ScrollRotation(DVTileBase tile) {
			if(tile.Parameters.EditableProperties.Contains("rotation")) {
				var properties = tile.GetOrCreateProperties();
				int rotationIndex = -1;
				var rotations = tile.Parameters.Rotations;
				// Finds the current rotation in the allowed list. If it is not in the list,
				// nothing changes.
				for(int i = 0, iLen = rotations.Length; i < iLen; i++) {
					int rotation = rotations[i];
					if(properties.Rotation == rotation) {
						rotationIndex = i;
						break;
					}
				}
				if(rotationIndex != -1) {
					// Wraps the same way as variations: with {0, 90, 180, 270} and a current value
					// of 270, scrolling down gives index (3+1)%4 = 0, which is 0.
					int rotation = rotations[(rotationIndex + (TorvovikInput.ScrollDown ? 1 : rotations.Length - 1)) % rotations.Length];
					properties.Rotation = rotation;
					SetDirtyTile(tile);
				}
			}
		}

		private void ScrollColor(DVTileBase tile) {
			if(tile.Parameters.EditableProperties.Contains("color")) {
				var properties = tile.GetOrCreateProperties();
				int colorIndex = -1;
				var colors = tile.Parameters.Colors;
				// Matches the stored color against each entry's Value. A color that is not in the
				// list leaves the tile unchanged.
				for(int i = 0, iLen = colors.Length; i < iLen; i++) {
					uint color = colors[i].Value;
					if(properties.Color == color) {
						colorIndex = i;
						break;
					}
				}
				if(colorIndex != -1) {
					// Moves to the next or previous entry with the same wrap-around as rotation,
					// then stores that entry's Value.
					uint color = colors[(colorIndex + (TorvovikInput.ScrollDown ? 1 : colors.Length - 1)) % colors.Length].Value;
					properties.Color = color;
					SetDirtyTile(tile);
				}
			}
		}
	}
}
