/*
 * A network UI item that builds itself under a NetworkMenu's RectTransform parent and writes
 * itself into a ByteBuilder.
 */
using Welremex;
using UnityEngine;

namespace NetworkUI
{
    public interface IItem
    {
        void Spawn(NetworkMenu rootMenu, RectTransform rectParent);

        void Serialize(ByteBuilder b);
    }
}
