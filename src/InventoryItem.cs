using Welremex;
using Welremex.JSON;

/// <summary>
/// A stack of one item type. The empty stack is type 0 (air) with amount 0; arithmetic that leaves
/// no items gives the empty stack.
/// </summary>
public struct InventoryItem
{
	public static readonly InventoryItem Empty = new InventoryItem(0, 0);

	public ushort Type;

	public int Amount;

	public InventoryItem(ushort type, int amount)
	{
		Type = type;
		Amount = amount;
	}

	/// <summary>
	/// Reads {"type": name, "amount": n}; a missing amount counts as 1.
	/// </summary>
	public InventoryItem(JSONNode node)
	{
		Type = ItemTypes.IndexLookup.GetIndex(node.GetAs<string>("type"));
		Amount = node.GetAsOrDefault("amount", 1);
	}

	/// <summary>
	/// Varushort type, then varint amount.
	/// </summary>
	public InventoryItem(ByteReader reader)
	{
		Type = reader.ReadVariableUShort();
		Amount = reader.ReadVariableInt();
	}

	public JSONNode GetJSON()
	{
		return new JSONNode(NodeType.Object).SetAs("type", ItemTypes.IndexLookup.GetName(Type)).SetAs("amount", Amount);
	}

	public static InventoryItem operator *(InventoryItem item, int factor)
	{
		return Stack(item.Type, item.Amount * factor);
	}

	public static InventoryItem operator +(InventoryItem item, int amount)
	{
		return Stack(item.Type, item.Amount + amount);
	}

	public static InventoryItem operator -(InventoryItem item, int amount)
	{
		return Stack(item.Type, item.Amount - amount);
	}

	private static InventoryItem Stack(ushort type, int amount)
	{
		return amount > 0 ? new InventoryItem(type, amount) : Empty;
	}
}
