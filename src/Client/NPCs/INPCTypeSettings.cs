/*
 * Exposes a localized display name for an NPC type's settings.
 */
namespace Client.NPCs
{
	public interface INPCTypeSettings
	{
		string LocalizedName { get; }
	}
}
