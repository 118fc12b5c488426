/*
 * Keeps the client's world, file table, science state and colony list, and applies colony packets
 * to them. A full colony packet rebuilds the list from its entries, reuses existing Colony objects
 * by ID, drops the active colony if it is no longer listed, refills the banner positions and sorts
 * the list by NPC count. An active colony packet updates one known colony and makes it the active
 * one. Clear disposes the world and files and sets them to null, so Reinitialize must run before
 * Files is used again.
 */
using Welremex;
using Welremex.Collections;
using System;
using Client.Science;
using Client.Rendering;
using Welremex.Tools;

public struct WorldContext {
	public World World;
	public StructList<Colony> Colonies;
	public Colony ActiveColony;
	public ScienceManager Science;
	public FileTable Files;

	public bool WarnedItemLossBarFull { get; set; }

	public void Update()
	{
		ActiveColony?.Update();
	}

	public void ReceiveActiveColonyData(ByteReader packet)
	{
		int activeColonyID = packet.ReadVariableInt();

		if (!TryFindColony(activeColonyID, out Colony newActiveColony))
		{
			Log.WriteWarning("Received active colony data of unknown colony!");
			return;
		}

		newActiveColony.ReceiveUpdatePacket(packet);
		// Tool jobs reset only when the active colony actually changes, not on every update of the
		// same colony.
		if (newActiveColony != ActiveColony)
			ToolJobs.Reset();

		ActiveColony = newActiveColony;
	}

	public void ReceiveAllColonyData(ByteReader packet)
	{
		int colonyLength = packet.ReadVariableInt();

		if (colonyLength == 0)
		{
			Colonies.Clear();
			ActiveColony = null;
			return;
		}

		if (!Colonies.IsAllocated)
			Colonies = new StructList<Colony>(colonyLength);

		var receivedColonies = new StructList<Colony>(colonyLength);
		for (int i = 0; i < colonyLength; i++)
		{
			int colonyID = packet.ReadVariableInt();

			if (!TryFindColony(colonyID, out Colony colony))
			{
				colony = new Colony(colonyID);
				Colonies.Add(colony);
			}

			colony.ReceiveAllColonyUpdatePacket(packet);
			receivedColonies.Add(colony);
		}

		// Only colonies present in the full list are kept.
		Colonies = receivedColonies;
		if (ActiveColony != null && !TryFindColony(ActiveColony.ColonyID, out _))
			ActiveColony = null;

		BannerRenderer.ClearList();
		for (int i = 0; i < colonyLength; i++)
		{
			var colonyLoop = Colonies[i];
			var banners = colonyLoop.Banners;
			int radius = colonyLoop.BannerSafeRadius;

			for (int b = 0; b < banners.Length; b++)
				BannerRenderer.AddPosition(banners[b].Position, radius);
		}

		// Sorts in descending order, so NPC counts 3, 10, 5 become 10, 5, 3.
		Colonies.Sort((a, b) => b.NPCCount.CompareTo(a.NPCCount));
	}

	public bool TryFindColony(int colonyID, out Colony colony)
	{
		for (int i = 0; i < Colonies.Count; i++)
		{
			if (Colonies[i].ColonyID == colonyID)
			{
				colony = Colonies[i];
				return true;
			}
		}

		colony = null;
		return false;
	}

	public void Clear()
	{
		World?.Dispose();
		World = null;

		Files?.Dispose();
		Files = null;

		Colonies.Clear();
		ActiveColony = null;
	}

	public void Reinitialize()
	{
		Files = new FileTable();
	}
}
