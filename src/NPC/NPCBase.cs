using System;
using Client.NPCs;
using Welremex;
using UnityEngine;

namespace NPC
{
    /// <summary>
    /// Class containing information about the NPC.
    /// </summary>
    public class NPCBase
    {
        public NPCBody body;
        public NPCType type;
        public NPCIdentifier identifier;

        /// <summary>
        /// The body is created and snapped to the spawn position at once, without interpolating
        /// from the origin.
        /// </summary>
        public NPCBase(NPCType type, NPCIdentifier id, Vector3 pos, Quaternion rot)
        {
            this.type = type;
            this.body = new NPCBody(type, id);
            this.body.SetPosition(pos, rot);

            identifier = id;
        }

        /// <summary>
        /// Called when this NPCBase instance is deleted in order to free up visual resources.
        /// </summary>
        public void OnDiscard()
        {
            body.OnDiscard();
        }

        /// <summary>
        /// Called when this NPCBase instance should ragdoll (death animation)
        /// </summary>
        public void OnRagdoll()
        {
            body.OnRagdoll();
        }

        /// <summary>
        /// Called whenever the server has updated the NPC's position and/or type.
        /// </summary>
        public void Update(NPCType type, Vector3 pos, Quaternion rotation, bool isFullyServerControlled)
        {
            // Only a change of Type replaces the type and refreshes the body's material; other
            // updates just move the body.
            if(this.type.Type != type.Type)
            {
                this.type = type;
                this.body.SetType(type);
            }

            this.body.SetNetworkUpdate(pos, rotation, isFullyServerControlled);
        }

    }
}
