using Welremex.UI.Localization;

namespace Welremex.Tools
{
	using Color = UnityEngine.Color;

	public static partial class ToolJobs
	{
		/// <summary>
		/// The checks every area size checker shares: the footprint against Min/MaxSurfaceArea, the
		/// height against MaxBoxHeight, then the used columns that IsGoodColumn accepts against
		/// MinFarmableColumns. A failure sets the red selection text with its hint and returns false;
		/// on success nothing is set, as OnHover shows the green text itself.
		/// </summary>
		private unsafe static bool CheckCommon(IAreaSizeChecker checker, BoundsInt box, int sizeX, int sizeY, int sizeZ)
		{
			int surfaceArea = sizeX * sizeZ;
			if (surfaceArea < checker.MinSurfaceArea)
			{
				SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.toosmall"));
				return false;
			}
			if (surfaceArea > checker.MaxSurfaceArea || sizeY > checker.MaxBoxHeight)
			{
				SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.toolarge"));
				return false;
			}

			// Each column is read from the ground below the box up to the block above it, so the
			// buffer holds sizeY + 2 entries as IsGoodColumn's windows need. A column with any
			// block that can't be read (chunk not loaded) doesn't count as good.
			World world = GameManager.WorldContext.World;
			ushort* yTypes = stackalloc ushort[sizeY + 2];
			int goodColumns = 0;
			for (int dX = 0; dX < sizeX; dX++)
			{
				for (int dZ = 0; dZ < sizeZ; dZ++)
				{
					if (!checker.IsUsedAreaColumn(box, dX, dZ))
					{
						continue;
					}
					Vector3Int bottom = box.min.Add(dX, -1, dZ);
					bool read = true;
					for (int dY = 0; dY < sizeY + 2 && read; dY++)
					{
						read = world.TryGetTypeAt(bottom.Add(0, dY, 0), out yTypes[dY]);
					}
					if (read && checker.IsGoodColumn(yTypes, sizeY))
					{
						goodColumns++;
					}
				}
			}

			if (goodColumns < checker.MinFarmableColumns)
			{
				SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.notenoughfarmable"));
				return false;
			}
			return true;
		}
	}
}
