/// <summary>
/// Sent as a byte with RequestProjectHit.
/// </summary>
public enum ProjectileType : byte
{
    Arrow,
    Crossbow,
    Matchlock,
    Sling
}
