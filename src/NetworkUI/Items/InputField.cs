/*
 * A text-input menu item sent over the network. `Serialize` writes a type byte, then height, width
 * and identifier. `Deserialize` reads the same fields back, starting after the type byte. `Spawn`
 * builds a padded container holding the input. When it receives a string, it stores that under the
 * identifier in the menu's local storage and sends that storage to the server.
 */
using Welremex;
using Shared.Networking;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items {
    public class InputField : IItem {
        public int Height;
        public int Width;
        public string UniqueIdentifier;

        public InputField() { }

        /// <summary>
        /// A width of -1 means the input takes the parent's width when spawned.
        /// </summary>
        public InputField(string uniqueIdentifier, int width = -1, int height = 25) {
            UniqueIdentifier = uniqueIdentifier;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The field order must match `Deserialize`.
        /// </summary>
        public void Serialize(ByteBuilder b) {
            b.Write((byte) ENetworkBlockType.InputField);

            b.WriteVariable(Height);
            b.WriteVariable(Width);
            b.Write(UniqueIdentifier);
        }

        public InputField Deserialize(ByteReader reader) {
            Height = reader.ReadVariableInt();
            Width = reader.ReadVariableInt();
            UniqueIdentifier = reader.ReadString();
            return this;
        }

        public void Spawn(NetworkMenu rootMenu, RectTransform rectParent) {
            float width = Width;


            // Any negative width falls back to the parent rect's width.
            if (width < 0) {
                width = rectParent.rect.width;
            }

            // create a container that is the correct size
            var container =
                CommonMethods.CreateContainer("inputfield-container", rectParent, Height + 4, 0, width);

            // The input is inset by 2 inside a container 4 px taller than it.
            CommonMethods.CreateInputfield(rootMenu, UniqueIdentifier, 2, 2f, 2, width, Height,
                container, delegate(string s) {
                    rootMenu.LocalStorage.SetAs(UniqueIdentifier, s);

                    // The reliable message carries the message type, a fixed byte 1, the
                    // identifier and the whole local storage.
                    using (var pb = ByteBuilder.Get()) {
                        pb.Write(ServerMessageType.ModLoaderCallbacks);
                        pb.Write((byte) 1);
                        pb.Write(UniqueIdentifier);
                        pb.Write(rootMenu.LocalStorage);
                        ClientWrapper.Send(pb, NetworkMessageReliability.ReliableWithBuffering);
                    }
                });
        }
    }
}
