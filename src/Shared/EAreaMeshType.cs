/*
 * Byte mesh styles for areas, each with an Active variant one higher: ThreeD 0/1, AutoSelect 2/3,
 * TwoD 4/5.
 */
namespace Shared
{
    public enum EAreaMeshType : byte
    {
        ThreeD,
        ThreeDActive,
        AutoSelect,
        AutoSelectActive,
        TwoD,
        TwoDActive
    }
}
