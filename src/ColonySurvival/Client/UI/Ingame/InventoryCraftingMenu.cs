/*
 * Shows player recipes in two pooled grids of buttons cloned from a prototype: craftable ones in
 * colour and the rest in grayscale. SetDirty only sets a flag; the rebuild happens in the next
 * Update, or right away in SetActive(true). Pool entries reach the prototype and the active list
 * through the static instance, so Awake must run before any entry is built. Hovering over an entry
 * forwards its recipe to InventoryHover.
 */
using System;
using System.Collections.Generic;
using Welremex.UI.UnityAdditions;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	public class InventoryCraftingMenu : MonoBehaviour
	{
		private void Awake()
		{
			InventoryCraftingMenu.instance = this;
		}

		private void OnDisable()
		{
			InventoryHover.ResetHover();
		}

		private void Update()
		{
			if (this.isDirty)
			{
				this.isDirty = false;
				this.InstanceRefresh();
			}
		}

		/// <summary>
		/// Walks PlayerRecipes in order. Recipes with requirements go to the active pool;
		/// research-locked recipes take a blank inactive slot; all others are grayed out. Pooled
		/// entries are reused by index, new ones are made only when a pool runs out, and leftovers
		/// are cleared. Example: three active entries with one qualifying recipe sets slot 0 and
		/// clears slots 1 and 2.
		/// </summary>
		private void InstanceRefresh()
		{
			// The prototype is active only during the rebuild, so clones made here start active;
			// it is hidden again at the end.
			this.prototype.SetActive(true);
			// The counts are taken before the loop, so entries created in this pass are not
			// cleared again by the leftover loops.
			int activeCount = this.activeChildren.Count;
			int activeIndex = 0;
			int inactiveCount = this.inactiveChildren.Count;
			int inactiveIndex = 0;
			for (int i = 0; i < Crafting.PlayerRecipes.Count; i++)
			{
				RecipeKey key = Crafting.PlayerRecipes[i];
				Crafting.Recipe recipe = Crafting.All[key];
				// A recipe that needs research not yet unlocked keeps its slot but shows nothing.
				if (recipe.RequiredResearchCount != 0 && !Crafting.Unlocked.Contains(key))
				{
					CraftingObject craftingObject;
					if (inactiveIndex < inactiveCount)
					{
						craftingObject = this.inactiveChildren[inactiveIndex];
					}
					else
					{
						craftingObject = new CraftingObject(this.inactiveCraftParent, inactiveIndex);
						this.inactiveChildren.Add(craftingObject);
					}
					craftingObject.Clear();
					inactiveIndex++;
				}
				else if (recipe.HasRequirements)
				{
					CraftingObject craftingObject;
					if (activeIndex < activeCount)
					{
						craftingObject = this.activeChildren[activeIndex];
					}
					else
					{
						craftingObject = new CraftingObject(this.activeCraftParent, activeIndex);
						this.activeChildren.Add(craftingObject);
					}
					craftingObject.SetRecipe(recipe, GameManager.Instance.UIDefault, true);
					activeIndex++;
				}
				else
				{
					CraftingObject craftingObject;
					if (inactiveIndex < inactiveCount)
					{
						craftingObject = this.inactiveChildren[inactiveIndex];
					}
					else
					{
						craftingObject = new CraftingObject(this.inactiveCraftParent, inactiveIndex);
						this.inactiveChildren.Add(craftingObject);
					}
					craftingObject.SetRecipe(recipe, GameManager.Instance.UIGrayScale, false);
					inactiveIndex++;
				}
			}
			while (activeIndex < activeCount)
			{
				this.activeChildren[activeIndex].Clear();
				activeIndex++;
			}
			while (inactiveIndex < inactiveCount)
			{
				this.inactiveChildren[inactiveIndex].Clear();
				inactiveIndex++;
			}
			this.prototype.SetActive(false);
		}

		public void SetActive(bool state)
		{
			// Sets the instance again, so the call below refers to this object.
			InventoryCraftingMenu.instance = this;
			this.craftSlider.value = 1f;
			if (state)
			{
				if (this.isDirty)
				{
					this.isDirty = false;
					this.InstanceRefresh();
					return;
				}
			}
			else
			{
				InventoryCraftingMenu.instance.hoverMenu.SetActive(false);
			}
		}

		public static void SetDirty()
		{
			if (InventoryCraftingMenu.instance != null)
			{
				InventoryCraftingMenu.instance.isDirty = true;
			}
		}

		private static void OnPointerEnter(InventoryCraftingMenu.CraftingObject craftingObject)
		{
			craftingObject.IsPointerHovering = true;
			InventoryHover.SetPlayerRecipe(craftingObject.GetRecipe());
		}

		private static void OnPointerExit(InventoryCraftingMenu.CraftingObject craftingObject)
		{
			craftingObject.IsPointerHovering = false;
			InventoryHover.ResetHover();
		}

		private List<InventoryCraftingMenu.CraftingObject> activeChildren = new List<InventoryCraftingMenu.CraftingObject>(10);

		private List<InventoryCraftingMenu.CraftingObject> inactiveChildren = new List<InventoryCraftingMenu.CraftingObject>(10);

		private static InventoryCraftingMenu instance;

		[SerializeField]
		private GameObject prototype;

		[SerializeField]
		private GameObject hoverMenu;

		[SerializeField]
		private RectTransform activeCraftParent;

		[SerializeField]
		private RectTransform inactiveCraftParent;

		[SerializeField]
		private Scrollbar craftSlider;

		private bool isDirty = true;

		private class CraftingObject
		{
			public bool IsPointerHovering { get; set; }

			public Vector3 Position
			{
				get
				{
					return this.gameObject.transform.position;
				}
			}

			public Crafting.Recipe GetRecipe()
			{
				return this.recipe;
			}

			/// <summary>
			/// Reads the prototype through the static instance, so it works only after Awake has
			/// set the instance.
			/// </summary>
			public CraftingObject(RectTransform parent, int index)
			{
				this.gameObject = UnityEngine.Object.Instantiate<GameObject>(InventoryCraftingMenu.instance.prototype, parent);
				this.gameObject.GetComponent<Button>().onClick.AddListener(delegate()
				{
					// The recipe is looked up at click time from the active pool slot with this
					// index, so the click follows whatever SetRecipe last put in that slot.
					InventoryStockpileMenu.OnClickCrafting(InventoryCraftingMenu.instance.activeChildren[index].GetRecipe(), false);
				});
				this.gameObject.GetComponent<OnHoverExtension>().onPointerEnter.AddListener(delegate()
				{
					InventoryCraftingMenu.OnPointerEnter(this);
				});
				this.gameObject.GetComponent<OnHoverExtension>().onPointerExit.AddListener(delegate()
				{
					InventoryCraftingMenu.OnPointerExit(this);
				});
				this.gameObject.transform.localScale = Vector3.one;
			}

			public void SetRecipe(Crafting.Recipe recipe, Material material, bool isCraftable)
			{
				this.gameObject.SetActive(true);
				// Only the first result is shown as the icon and amount.
				ItemTypes.ItemTypeDrops itemTypeDrops = recipe.Results[0];
				this.gameObject.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(GameManager.WorldContext.Files, itemTypeDrops.Type);
				this.gameObject.GetComponent<RawImage>().material = material;
				// The amount is shown only when a craft yields more than one item; otherwise the
				// label is blank.
				this.gameObject.GetComponentInChildren<Text>().text = ((itemTypeDrops.Amount > 1) ? itemTypeDrops.Amount.ToString() : null);
				this.gameObject.GetComponent<Button>().interactable = isCraftable;
				this.recipe = recipe;
			}

			public void Clear()
			{
				// Releases the hover first so that InventoryHover does not keep showing a recipe
				// whose button is being hidden.
				if (this.IsPointerHovering)
				{
					this.IsPointerHovering = false;
					InventoryCraftingMenu.OnPointerExit(this);
				}
				if (this.gameObject.activeSelf)
				{
					this.gameObject.GetComponent<RawImage>().texture = null;
					this.gameObject.GetComponentInChildren<Text>().text = null;
					this.gameObject.SetActive(false);
				}
				this.recipe = null;
			}

			private readonly GameObject gameObject;

			private Crafting.Recipe recipe;
		}
	}
}
