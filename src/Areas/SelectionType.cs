/*
 * Names the kinds of area selection, with Invalid as the zero default.
 */
namespace Areas
{
    public enum SelectionType : ushort
    {
        Invalid,
        AreaDeletion,
        MakeArea,
        MakeAreaWithSubArgument
    }
}
