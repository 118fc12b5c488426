/*
 * Byte-sized states a researchable can be in, with Invalid as the zero default.
 */
using System.Diagnostics.CodeAnalysis;

namespace Client.Science
{
	public enum EResearchableState : byte
	{
		Invalid,
		Unavailable,
		Available,
		Complete,
		Hidden
	}
}
