using System.Collections.Generic;
using Welremex;

namespace Client.Science
{
	/// <summary>
	/// All researchables of the world, replaced as a whole by each ReceiveResearchables message.
	/// </summary>
	public class ScienceManager
	{
		public readonly Dictionary<ScienceKey, Researchable> Researchables = new Dictionary<ScienceKey, Researchable>();

		/// <summary>
		/// A varuint count of researchables, each as Researchable reads it.
		/// </summary>
		public ScienceManager(ByteReader reader)
		{
			for (uint count = reader.ReadVariableUInt(); count > 0; count--)
			{
				Researchable researchable = new Researchable(reader);
				Researchables[researchable.Key] = researchable;
			}
		}
	}
}
