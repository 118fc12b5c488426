/*
 * Plain holder pairing a Color32 array with a BitArray; no logic.
 */
using System.Collections;
using UnityEngine;
using Welremex;

namespace Lighting
{
    public class VolumeData
    {
        public Color32[] colors;
        public BitArray lightBuffer;
    }
}
