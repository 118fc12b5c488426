using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// A search over item types, parsed from the text of a search field. Terms are separated by
/// spaces and must all match: a plain term is looked for in the item's name, ignoring case and
/// accents, and a term such as "&gt;100", "&lt;5" or "=0" compares the amount.
/// </summary>
public class ItemFilter
{
	public enum EFilterType
	{
		Name,
		AmountAbove,
		AmountBelow,
		AmountEqual
	}

	public struct Filter
	{
		public EFilterType Type;
		public string Text;
		public int Amount;
	}

	public List<Filter> Filters = new List<Filter>();

	/// <summary>
	/// Adds the terms of text to result. Returns false when a comparison has no number; that term
	/// is left out.
	/// </summary>
	public static bool TryParse(string text, ItemFilter result)
	{
		bool parsed = true;
		if (string.IsNullOrWhiteSpace(text))
		{
			return parsed;
		}
		foreach (string term in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
		{
			int typeIndex = "><=".IndexOf(term[0]);
			if (typeIndex < 0)
			{
				result.Filters.Add(new Filter { Type = EFilterType.Name, Text = term });
			}
			else if (int.TryParse(term.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
			{
				result.Filters.Add(new Filter { Type = EFilterType.AmountAbove + typeIndex, Amount = amount });
			}
			else
			{
				parsed = false;
			}
		}
		return parsed;
	}

	public bool PassesFilter(ItemTypes.ItemType type, int amount, Func<ItemTypes.ItemType, string> getName)
	{
		for (int i = 0; i < Filters.Count; i++)
		{
			Filter filter = Filters[i];
			switch (filter.Type)
			{
				case EFilterType.Name:
					if (CultureInfo.CurrentUICulture.CompareInfo.IndexOf(getName(type), filter.Text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth) < 0)
					{
						return false;
					}
					break;
				case EFilterType.AmountAbove:
					if (amount <= filter.Amount)
					{
						return false;
					}
					break;
				case EFilterType.AmountBelow:
					if (amount >= filter.Amount)
					{
						return false;
					}
					break;
				case EFilterType.AmountEqual:
					if (amount != filter.Amount)
					{
						return false;
					}
					break;
			}
		}
		return true;
	}
}
