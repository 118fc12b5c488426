// Stand-in for the game's server: the data a client loads before it enters the world. The types are
// a few blocks plus every name BlockTypes.BuiltinBlocks looks up; the art is blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BigGustave;
using Shared;
using Shared.Networking;
using Welremex;
using Welremex.JSON;
using Flags = ItemTypes.ItemTypeFlags;

namespace ServerStandIn
{
    public static class LoadingData
    {
        public const ushort Air = 0, Grass = 1, Dirt = 2, Stone = 3;

        const string Blocks = ".\\gamedata\\textures\\materials\\blocks\\";
        const string Normal = Blocks + "normal\\neutral.png";
        const string Height = Blocks + "heightSmoothnessSpecularity\\neutral.png";
        const string Emissive = Blocks + "emissiveMaskAlpha\\neutral.png";
        const string ErrorIcon = ".\\gamedata\\textures\\icons\\error.png";
        const string NPCAlbedo = ".\\gamedata\\textures\\materials\\npc\\albedo.png";
        const int FilePartSize = 16384;

        static readonly string[] Materials = { "error", "grass", "dirt", "stone", "water" };

        static readonly string[] AudioNames = { "footStep", "bodyFall", "waterSubmergeHead", "waterEmergeHead", "waterSplashFeet", "torch", "siegeModeActive" };

        static readonly List<ItemTypes.ItemType> Types = MakeTypes();

        /// <summary>
        /// Each file is a 4x4 image of one colour.
        /// </summary>
        static readonly (string Path, ECachedFileType Type, byte[] Data)[] Files =
        {
            (Albedo("error"), ECachedFileType.BlockTextureGamma, Image(255, 0, 255)),
            (Albedo("grass"), ECachedFileType.BlockTextureGamma, Image(90, 160, 60)),
            (Albedo("dirt"), ECachedFileType.BlockTextureGamma, Image(120, 85, 55)),
            (Albedo("stone"), ECachedFileType.BlockTextureGamma, Image(128, 128, 128)),
            (Albedo("water"), ECachedFileType.BlockTextureGamma, Image(40, 90, 200)),
            (Normal, ECachedFileType.BlockTextureLinear, Image(128, 128, 255)),
            (Height, ECachedFileType.BlockTextureLinear, Image(128, 128, 128)),
            (Emissive, ECachedFileType.BlockTextureLinear, Image(0, 0, 0)),
            (ErrorIcon, ECachedFileType.Icon, Image(255, 0, 255)),
            (NPCAlbedo, ECachedFileType.NPCTextureGamma, Image(200, 160, 120))
        };

        static string Albedo(string material) => Blocks + "albedo\\" + material + ".png";

        static byte[] Image(byte r, byte g, byte b)
        {
            PngBuilder png = PngBuilder.Create(4, 4, false);
            for (int i = 0; i < 16; i++)
                png.SetPixel(r, g, b, i % 4, i / 4);
            using (MemoryStream stream = new MemoryStream())
            {
                png.Save(stream);
                return stream.ToArray();
            }
        }

        static List<ItemTypes.ItemType> MakeTypes()
        {
            const Flags Solid = Flags.isDestructible | Flags.isSolid | Flags.isPlaceable | Flags.collideSelection | Flags.collidePlayer | Flags.blocksPathing;
            List<ItemTypes.ItemType> types = new List<ItemTypes.ItemType>
            {
                new ItemTypes.ItemType { Name = "air", LightingTransparency = 255 },
                new ItemTypes.ItemType { Name = "grass", TypeFlags = Solid | Flags.isFertile, SideAll = "grass" },
                new ItemTypes.ItemType { Name = "dirt", TypeFlags = Solid | Flags.isFertile, SideAll = "dirt" },
                new ItemTypes.ItemType { Name = "stone", TypeFlags = Solid, SideAll = "stone" },
                new ItemTypes.ItemType { Name = "water", LightingTransparency = 255, SideAll = "water" },
                new ItemTypes.ItemType { Name = "torch", TypeFlags = Flags.isDestructible | Flags.isPlaceable | Flags.collideSelection, LightingTransparency = 255 },
                new ItemTypes.ItemType { Name = "missingerror", Icon = ErrorIcon }
            };
            IEnumerable<string> builtin = typeof(BlockTypes.BuiltinBlocks.Indices).GetFields().Concat(typeof(BlockTypes.BuiltinBlocks.Types).GetFields()).Select(field => field.Name);
            foreach (string name in builtin.Except(types.Select(type => type.Name)))
                types.Add(new ItemTypes.ItemType { Name = name });
            for (int i = 0; i < types.Count; i++)
            {
                types[i].ItemIndex = (ushort)i;
                types[i].MaxStackSize = 300;
                types[i].DestructionTime = 400;
                types[i].Color = UnityEngine.Color.white;
            }
            return types;
        }

        /// <summary>
        /// In the order the connecting screen needs: the texture mapping and the types queue work
        /// that runs once the cache table has come and its files are in, the textures first, as
        /// the types look their textures up when they register.
        /// </summary>
        public static void Send(Connection connection)
        {
            connection.Send(ClientMessageType.ReceiveServerPerClientSettings, builder =>
            {
                ServerProvidedSettings settings = new ServerProvidedSettings();
                foreach (float value in new[] { settings.BuildDistance, settings.MovePower, settings.MovePowerCrouch, settings.MovePowerSprint, settings.FlySpeedBase,
                    settings.FlySpeedBoost, settings.FlySpeedSlower, settings.JumpPower, settings.JumpCooldown, settings.Gravity, settings.FootStepCooldown,
                    settings.FallDamageSafeSpeed, settings.FallDamageBaseDamage, settings.FallDamagePerUnit })
                    builder.Write(value);
            });
            connection.Send(ClientMessageType.ReceiveTypeMapping, builder =>
            {
                JSONNode mapping = new JSONNode(NodeType.Object);
                foreach (ItemTypes.ItemType type in Types)
                    mapping.SetAs(type.Name, type.ItemIndex);
                builder.Write(mapping);
            }, true);
            connection.Send(ClientMessageType.ReceiveTextureMapping, builder =>
            {
                builder.Write(Albedo("water"));
                builder.Write(Normal);
                builder.Write(Height);
                builder.Write(Materials.Length);
                foreach (string material in Materials)
                {
                    builder.Write(material);
                    builder.Write(Albedo(material));
                    builder.Write(Emissive);
                    builder.Write(Height);
                    builder.Write(Normal);
                }
            }, true);
            connection.Send(ClientMessageType.ReceiveTypes, builder =>
            {
                builder.WriteVariable((uint)Types.Count);
                foreach (ItemTypes.ItemType type in Types)
                    type.GetBytes(builder);
            }, true);
            SendLocalization(connection, "en-US");
            SendNPCTypes(connection);
            connection.Send(ClientMessageType.ReceiveCraftingRecipes, builder =>
            {
                // No block opens a crafting limits interface; one recipe the player can craft.
                builder.WriteVariable(0u);
                builder.WriteVariable(1u);
                builder.WriteVariable(1u);
                builder.Write("torch");
                builder.WriteVariable(1u);
                new ItemTypes.ItemTypeDrops(TypeIndex("torch"), 4).ToBytes(builder);
                builder.WriteVariable(1u);
                builder.WriteVariable(Dirt);
                builder.WriteVariable(1);
                builder.WriteVariable(0);
                builder.WriteVariable(0);
                builder.WriteVariable(0);
                builder.Write(true);
                builder.WriteOptionalString(null);
            }, true);
            connection.Send(ClientMessageType.ReceiveResearchables, builder =>
            {
                // One research of 10 scientist cycles, each using a dirt block.
                builder.WriteVariable(1u);
                builder.WriteVariable(1u);
                builder.Write("torches");
                builder.Write("research.torches");
                builder.Write("research.torches.description");
                builder.Write(ErrorIcon);
                builder.WriteVariable(1u);
                builder.Write((byte)EConditionMessageType.ScientistCycles);
                builder.Write(10f);
                builder.WriteVariable(1u);
                builder.WriteVariable(Dirt);
                builder.WriteVariable(1);
            });
            connection.Send(ClientMessageType.ReceiveAudioMapping, builder =>
            {
                builder.Write(AudioNames.Length);
                foreach (string name in AudioNames)
                {
                    builder.Write(name);
                    builder.Write(1);
                    builder.Write("audio/" + name);
                }
            });
            // The files are named in the client's cache by a hash of their contents.
            connection.Send(ClientMessageType.ReceiveCacheTable, builder =>
            {
                builder.WriteVariable(FilePartSize);
                builder.WriteVariable(Files.Length);
                foreach ((string path, ECachedFileType type, byte[] data) in Files)
                {
                    builder.Write(path);
                    builder.Write((byte)type);
                    builder.Write(Convert.ToHexString(SHA1.HashData(data)) + ".png");
                    builder.WriteVariable(data.Length);
                }
            });
            for (int i = 0; i < Files.Length; i++)
            {
                byte[] data = Files[i].Data;
                for (int offset = 0; offset < data.Length; offset += FilePartSize)
                {
                    int length = System.Math.Min(FilePartSize, data.Length - offset);
                    connection.Send(ClientMessageType.ReceiveCacheFile, builder =>
                    {
                        builder.WriteVariable(i);
                        builder.WriteVariable(offset);
                        builder.WriteVariable(length);
                        builder.Write(data, offset, length);
                    });
                }
            }
        }

        /// <summary>
        /// Every locale gets the type names made from the type keys ("grass" becomes "Grass").
        /// </summary>
        public static void SendLocalization(Connection connection, string locale)
        {
            connection.Send(ClientMessageType.ReceiveLocalization, builder =>
            {
                JSONNode names = new JSONNode(NodeType.Object);
                foreach (ItemTypes.ItemType type in Types)
                    names.SetAs(type.Name, char.ToUpperInvariant(type.Name[0]) + type.Name.Substring(1));
                builder.Write(locale);
                builder.Write(new JSONNode(NodeType.Object).SetAs("types", names));
                builder.Write((byte)0);
            }, true);
        }

        /// <summary>
        /// One kind of colonist (type 1), with the shared NPC textures.
        /// </summary>
        public static void SendNPCTypes(Connection connection)
        {
            connection.Send(ClientMessageType.ReceiveNPCTypes, builder =>
            {
                builder.Write(NPCAlbedo);
                builder.Write(Normal);
                builder.Write(Height);
                builder.Write((ushort)1);
                builder.Write(false);
                builder.Write("Colonist");
                builder.Write(5f);
                foreach (byte value in new byte[] { 60, 90, 160, 120, 80, 40 })
                    builder.Write(value);
            });
        }

        static ushort TypeIndex(string name) => Types.Find(type => type.Name == name).ItemIndex;
    }
}
