/*
 * Wraps an integer NPC ID in a value type whose equality, hashing and ordering depend only on that
 * ID. Each lookup asks NPCManagerInternal for the NPC again, so a handle can stop resolving while
 * its ID stays the same.
 */
using System;
using UnityEngine;

namespace NPC
{
	public struct NPCIdentifier : IEquatable<NPCIdentifier>, IComparable<NPCIdentifier>
	{
		public readonly int ID;
		const int INVALID = 0;
		
		public NPCIdentifier(int ID) => this.ID = ID;

		/// <summary>
		/// Valid means the manager finds an NPC for this ID right now, so the answer can change
		/// between calls.
		/// </summary>
		public bool IsValid {
			get {
				var b = NPCManagerInternal.GetNPCBase(this);
				return b != null;
			}
		}

		public NPCBase GetNPC() => NPCManagerInternal.GetNPCBase(this);

		public bool TryGetTransform(out Transform f) {
			var b = NPCManagerInternal.GetNPCBase(this);
			if (b != null) return TryGetTransform(b, out f);
			f = null;
			return false;
		}
		
		/// <summary>
		/// npcBase must be non-null, since it is dereferenced; the result is false when the NPC has
		/// no body.
		/// </summary>
		public bool TryGetTransform(NPCBase npcBase, out Transform f) {
			var b = npcBase.body;
			if (b != null) {
				f = b.GetTransform();
				return true;
			}
			f = null;
			return false;
		}

		public override bool Equals(object obj) {
			return obj is NPCIdentifier identifier && Equals(identifier);
		}

		public bool Equals(NPCIdentifier other) {
			return ID == other.ID;
		}

		public override int GetHashCode() {
			return ID.GetHashCode();
		}

		public override string ToString() {
			return $"[NPCID:{ID}]";
		}

		public static bool operator !=(NPCIdentifier a, NPCIdentifier b) {
			return !(a.ID == b.ID);
		}

		public static bool operator ==(NPCIdentifier a, NPCIdentifier b) {
			return a.ID == b.ID;
		}

		/// <summary>
		/// Lets a bare int, such as 5, be passed wherever an identifier is expected.
		/// </summary>
		public static implicit operator NPCIdentifier(int i) => new NPCIdentifier(i);

		public int CompareTo(NPCIdentifier other) {
			return ID.CompareTo(other.ID);
		}
	}
}
