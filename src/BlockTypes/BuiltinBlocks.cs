using System.Reflection;

namespace BlockTypes
{
    /// <summary>
    /// Item types the client refers to by name, resolved from ItemTypes once the server's types
    /// are registered. Each field is named after its type.
    /// </summary>
    public static class BuiltinBlocks
    {
        public static class Indices
        {
            public static ushort
                air, banner, bannertool, bed, bedxn, bedxp, bedzn, bedzp, bow, bronzearrow, carpetblue,
                carpetred, carpetwhite, carpetyellow, cherrysapling, chocolate, coatedplanks, coffee,
                colonykit, commandtool, cookedfish, cottontowel, crossbow, crossbowbolt, flax, goldcoin,
                gunpowderpouch, jewelry, lanternblue, lanterngreen, lanternred, leadbullet, luxurymeal,
                matchlockgun, npcshop, olive, sciencebagbasic, sciencebaglife, sciencelab, silkpillow,
                sling, slingbullet, snow, torch, torchxn, torchxp, torchyp, torchzn, torchzp, trader,
                water;
        }

        public static class Types
        {
            public static ItemTypes.ItemType
                banner, commandtool, missingerror, projectile_arrow, projectile_crossbowbolt,
                projectile_leadbullet, projectile_slingbullet;
        }

        /// <summary>
        /// Looks every field up by its name; a name the server does not define keeps index 0 (air)
        /// and a null type, with a warning.
        /// </summary>
        public static void ReadTypes()
        {
            foreach (FieldInfo field in typeof(Indices).GetFields())
            {
                if (!ItemTypes.IndexLookup.TryGetIndex(field.Name, out ushort index))
                    Welremex.Log.WriteWarning("Builtin type {0} is not defined", field.Name);
                field.SetValue(null, index);
            }
            foreach (FieldInfo field in typeof(Types).GetFields())
            {
                ItemTypes.TryGetType(field.Name, out ItemTypes.ItemType type);
                field.SetValue(null, type);
            }
        }
    }
}
