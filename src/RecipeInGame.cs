/*
 * RecipeKey wraps a uint index, with equality, ordering and hashing all based on that index.
 * RecipeSetting pairs a limit with a priority.
 */
using Welremex;
using System.Linq;

public struct RecipeKey : System.IComparable<RecipeKey>, System.IEquatable<RecipeKey>
{
    public uint Index { get; private set; }
    /// <summary>
    /// Index 0 marks an invalid key.
    /// </summary>
    public bool IsValid { get { return Index != 0; } }

    public RecipeKey(uint index)
    {
        Index = index;
    }

    public int CompareTo(RecipeKey other)
    {
        return Index.CompareTo(other.Index);
    }

    public bool Equals(RecipeKey other)
    {
        return Index == other.Index;
    }

    public override bool Equals(object obj)
    {
        return Equals((RecipeKey)obj);
    }

    public override int GetHashCode()
    {
        return Index.GetHashCode();
    }
}

public struct RecipeSetting
{
    public int Priority;
    public int Limit;

    /// <summary>
    /// Takes the limit first and the priority second, which is the reverse of the field order.
    /// </summary>
    public RecipeSetting(int lim, int prio)
    {
        this.Priority = prio;
        this.Limit = lim;
    }
}
