// Stand-in for the Time of Day asset's TOD_Scattering camera effect: holds its settings; nothing is drawn.
using UnityEngine;

public class TOD_Scattering : MonoBehaviour
{
    public float GlobalDensity;
}
