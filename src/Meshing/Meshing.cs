/*
 * Turns one 16×16×16 chunk into greedy-meshed quads. GatherMesh reads the chunk's 2-bit-per-block
 * occupancy plus its neighbours' boundary data. For each of six sides it writes one bit per
 * exposed face into a 128-int plane of bitsSurfaces. For each side that got a bit, a gatherer
 * walks the plane, merges runs of equal type IDs from buffer.Data into rectangles and clears the
 * bits it claims. It then writes the quads through a raw pointer and records their count. The
 * planes are then cleared and ResolveQuads is called, so bitsSurfaces must be all zero on entry.
 */
using Welremex.Collections;
using System.Runtime.CompilerServices;

namespace Meshing
{
  public static class Meshing
  {
    /// <summary>
    /// Returns false without producing quads when no face of the requested kind is exposed.
    /// bitsSelf holds 256 ints, one per (x, y) row with x = i / 16 and y = i % 16. Each int packs
    /// 16 blocks along z at 2 bits each, with z = 0 in the lowest pair.
    /// </summary>
    public static unsafe bool GatherMesh(BufferDataCollection buffer, bool isWater)
    {
      int[] bitsSelfData = buffer.bitsSelf.Data;
      BitArray xp = buffer.bitsXP;
      BitArray xn = buffer.bitsXN;
      BitArray yp = buffer.bitsYP;
      BitArray yn = buffer.bitsYN;
      BitArray zp = buffer.bitsZP;
      BitArray zn = buffer.bitsZN;
      BitArray surfaces = buffer.bitsSurfaces;
      int[] surfacesData = surfaces.Data;
      // For water the high bit of each pair is tested, for other blocks the low bit; this mask
      // serves only the early skip below.
      int exposedMask1 = isWater ? unchecked((int)0xAAAAAAAAu) : 0x55555555;

      bool anyXP = false, anyXN = false, anyYP = false, anyYN = false, anyZP = false, anyZN = false;

      int position;
      //Loops every 32-bit/2blocks and does a fast early out and then builds the surface bits, for the specific face.
      for (int i = 0; i < bitsSelfData.Length; i++)
      {
        int current = bitsSelfData[i];
        if ((current & exposedMask1) == 0)//No same solid type exposed in a 1bit in this 32bit chunk of blocks, skip
          continue;
        // i * 16 / 256 equals i / 16, the x of this row.
        position = i * 16 / 256;

        // ±16 ints is x ± 1 and ±1 int is y ± 1. On the chunk border the row comes from the
        // neighbour's boundary data, indexed by y for the x sides and by x for the y sides.
        int left = position < 15 ? bitsSelfData[i + 16] : xp.Data[i % 16];//c.xp... careful with going out of bounds, need to check neighbouring chunk.
        int lown = position > 0 ? bitsSelfData[i - 16] : xn.Data[i % 16];
        int left1 = i % 16 < 15 ? bitsSelfData[i + 1] : yp.Data[position];
        int lown1 = i % 16 > 0 ? bitsSelfData[i - 1] : yn.Data[position];
        // Equals 2 * i, the first bit of this row's 2-bit entry in the z boundary arrays.
        int current2Bit = 2 * (position * 16 + i % 16);
        // Shifting one pair left puts block z - 1 in block z's slot, and the lowest slot is filled
        // from the z-negative boundary.
        int currentBitsPos0 = current << 2;
        currentBitsPos0 = currentBitsPos0 | zn.Read2Bits(current2Bit);
        // Masking with 0x3FFFFFFF makes the right shift logical, so slot z holds block z + 1; the
        // top slot is filled from the z-positive boundary.
        int currentBitsPos2 = (current >> 2) & 0x3FFFFFFF;
        currentBitsPos2 = currentBitsPos2 | zp.Read2Bits(current2Bit) << 30;

        int exposeA;
        int lexposeA, lownexposeA, left1exposeA, lown1exposeA, currentBitsPos0ExposeA, currentBitsPos2ExposeA;

        if (isWater)//water exposed faces' bit array, careful to not expose the layer of air blocks to water (the empty bit bleeds into next solid)
        {
          // Writing pairs as high then low bit, a water block counts when its pair is 10, and a
          // neighbour exposes it only when its pair is 00. Results matter only at the low bit of
          // each pair, where exposeA keeps them.
          exposeA = (int)((uint)(current & 0xAAAAAAAAu) >> 1) & ~(current & 0x55555555);
          lexposeA = ~(int)((uint)(left & 0xAAAAAAAAu) >> 1) & ~(left & 0x55555555);
          lownexposeA = ~(int)((uint)(lown & 0xAAAAAAAAu) >> 1) & ~(lown & 0x55555555);
          left1exposeA = ~(int)((uint)(left1 & 0xAAAAAAAAu) >> 1) & ~(left1 & 0x55555555);
          lown1exposeA = ~(int)((uint)(lown1 & 0xAAAAAAAAu) >> 1) & ~(lown1 & 0x55555555);
          currentBitsPos0ExposeA = ~(int)((uint)(currentBitsPos0 & 0xAAAAAAAAu) >> 1) & ~(currentBitsPos0 & 0x55555555);
          currentBitsPos2ExposeA = ~(int)((uint)(currentBitsPos2 & 0xAAAAAAAAu) >> 1) & ~(currentBitsPos2 & 0x55555555);
        }
        else
        {
          // A non-water block counts when its pair is 01, and a neighbour exposes it when its pair
          // is anything else; e.g. 01 next to 11 or 00 makes a face, 01 next to 01 does not.
          exposeA = ~(int)((uint)(current & 0xAAAAAAAAu) >> 1) & (current & 0x55555555);
          lexposeA = (int)((uint)(left & 0xAAAAAAAAu) >> 1) | ~(left & 0x55555555);
          lownexposeA = (int)((uint)(lown & 0xAAAAAAAAu) >> 1) | ~(lown & 0x55555555);
          left1exposeA = (int)((uint)(left1 & 0xAAAAAAAAu) >> 1) | ~(left1 & 0x55555555);
          lown1exposeA = (int)((uint)(lown1 & 0xAAAAAAAAu) >> 1) | ~(lown1 & 0x55555555);
          currentBitsPos0ExposeA = (int)((uint)(currentBitsPos0 & 0xAAAAAAAAu) >> 1) | ~(currentBitsPos0 & 0x55555555);
          currentBitsPos2ExposeA = (int)((uint)(currentBitsPos2 & 0xAAAAAAAAu) >> 1) | ~(currentBitsPos2 & 0x55555555);
        }

        // Each word keeps a low pair bit where this block counts and the neighbour exposes it: A
        // is x+, B x-, C y+, D y-, E z+, F z-.
        int surfaceA = exposeA & lexposeA;
        int surfaceB = exposeA & lownexposeA;
        int surfaceC = exposeA & left1exposeA;
        int surfaceD = exposeA & lown1exposeA;
        int surfaceE = exposeA & currentBitsPos2ExposeA;
        int surfaceF = exposeA & currentBitsPos0ExposeA;

        // Two y rows share one surface int, even y in the low 16 bits and odd y in the high 16,
        // with 8 ints per x slice; x = 3, y = 5 lands in the high half of int 26 of each side's
        // plane.
        int textureOffset = (i % 2) * 16;
        int surfaceOffset = position * 8 + i % 16 / 2;

        if (surfaceA != 0)
        {
          // Packs the even bits into the low 16, one bit per z; e.g. bits 0, 2, 4 become bits 0,
          // 1, 2.
          surfaceA = (surfaceA | (surfaceA >> 1)) & 0x33333333;
          surfaceA = (surfaceA | (surfaceA >> 2)) & 0x0F0F0F0F;
          surfaceA = (surfaceA | (surfaceA >> 4)) & 0x00FF00FF;
          surfaceA = (surfaceA | (surfaceA >> 8)) & 0x0000FFFF;
          // OR-ing in place relies on the plane having started at zero.
          surfacesData[surfaceOffset] |= surfaceA << textureOffset;
          anyXP = true;
        }
        if (surfaceB != 0)
        {
          surfaceB = (surfaceB | (surfaceB >> 1)) & 0x33333333;
          surfaceB = (surfaceB | (surfaceB >> 2)) & 0x0F0F0F0F;
          surfaceB = (surfaceB | (surfaceB >> 4)) & 0x00FF00FF;
          surfaceB = (surfaceB | (surfaceB >> 8)) & 0x0000FFFF;
          surfacesData[surfaceOffset + 128] |= surfaceB << textureOffset;
          anyXN = true;
        }
        if (surfaceC != 0)
        {
          surfaceC = (surfaceC | (surfaceC >> 1)) & 0x33333333;
          surfaceC = (surfaceC | (surfaceC >> 2)) & 0x0F0F0F0F;
          surfaceC = (surfaceC | (surfaceC >> 4)) & 0x00FF00FF;
          surfaceC = (surfaceC | (surfaceC >> 8)) & 0x0000FFFF;
          surfacesData[surfaceOffset + 2 * 128] |= surfaceC << textureOffset;
          anyYP = true;
        }
        if (surfaceD != 0)
        {
          surfaceD = (surfaceD | (surfaceD >> 1)) & 0x33333333;
          surfaceD = (surfaceD | (surfaceD >> 2)) & 0x0F0F0F0F;
          surfaceD = (surfaceD | (surfaceD >> 4)) & 0x00FF00FF;
          surfaceD = (surfaceD | (surfaceD >> 8)) & 0x0000FFFF;
          surfacesData[surfaceOffset + 3 * 128] |= surfaceD << textureOffset;
          anyYN = true;
        }
        if (surfaceE != 0)
        {
          surfaceE = (surfaceE | (surfaceE >> 1)) & 0x33333333;
          surfaceE = (surfaceE | (surfaceE >> 2)) & 0x0F0F0F0F;
          surfaceE = (surfaceE | (surfaceE >> 4)) & 0x00FF00FF;
          surfaceE = (surfaceE | (surfaceE >> 8)) & 0x0000FFFF;
          surfacesData[surfaceOffset + 4 * 128] |= surfaceE << textureOffset;
          anyZP = true;
        }
        if (surfaceF != 0)
        {
          surfaceF = (surfaceF | (surfaceF >> 1)) & 0x33333333;
          surfaceF = (surfaceF | (surfaceF >> 2)) & 0x0F0F0F0F;
          surfaceF = (surfaceF | (surfaceF >> 4)) & 0x00FF00FF;
          surfaceF = (surfaceF | (surfaceF >> 8)) & 0x0000FFFF;
          surfacesData[surfaceOffset + 5 * 128] |= surfaceF << textureOffset;
          anyZN = true;
        }
      }
      // With no face on any side nothing was written, so the planes are still clear.
      if (!(anyXP || anyXN || anyYP || anyYN || anyZP || anyZN))
        return false;
      // Sides 0–5 are x+, x-, y+, y-, z+, z-. The side number selects both the plane at side * 128
      // ints and that side's quad storage.
      if (anyXP)
        GatherQuadsX(buffer, 0);
      if (anyXN)
        GatherQuadsX(buffer, 1);
      if (anyYP)
        GatherQuadsY(buffer, 2);
      if (anyYN)
        GatherQuadsY(buffer, 3);
      if (anyZP)
        GatherQuadsZ(buffer, 4);
      if (anyZN)
        GatherQuadsZ(buffer, 5);
      // The gatherers clear only some claimed bits in the array, others only in a local copy, so
      // the whole array is cleared for the next call.
      System.Array.Clear(surfacesData, 0, surfacesData.Length);
      buffer.ResolveQuads();
      return true;
    }

    /// <summary>
    /// Greedy merge for x faces, whose plane is y by z. From each set bit it grows a run along z
    /// within the row, then grows row by row along y while the whole run is exposed and of one
    /// type, then emits one quad. There is at most one quad per set bit, so a side can reach 4096
    /// quads.
    /// </summary>
    static unsafe void GatherQuadsX(BufferDataCollection buffer, int surfaceSide)
    {
      int[] surfacesData = buffer.bitsSurfaces.Data;
      Quad* quadBase = buffer.GetBaseQuadPtr(surfaceSide);
      int nextQuadIndex = 0;
      byte[] texCornerIndexes = buffer.CornerIndexOffsets;
      int texBase = surfaceSide * 4;
      //xp 0, xn * 128, yp * 128 * 2, yn * 128 * 3, zp * 128 * 4, zn * 128 * 5
      int surfaceBitsStart = surfaceSide * 128;
      int surfaceBitsEnd = surfaceBitsStart + 128;

      //for each x
      for (int i = surfaceBitsStart; i < surfaceBitsEnd; i++)
      {
        // A zero int has no face in either of its two rows.
        int current = surfacesData[i];
        if (current == 0)
          continue;

        // The plane index gives x = index / 8 and the first of two y rows = 2 * (index % 8); bit b
        // then adds b / 16 to y and gives z = b % 16.
        int surfaceIndexOriginal = i - surfaceBitsStart;
        int blockPosition = surfaceIndexOriginal / 8;//8 per chunk on x
        int blockPositionY = 2 * (surfaceIndexOriginal % 8);
        //for each bit
        for (int bitPosition = 0; bitPosition < 32; bitPosition++)
        {
          if (((current >> bitPosition) & 1) != 0)
          {
            int surfaceIndexY = blockPositionY + bitPosition / 16;
            int surfaceIndexZ = bitPosition % 16;
            // Uses the same x*256 + y*16 + z order as bitsSelf to read the type ID from
            // buffer.Data.
            int basePositionIndex = blockPosition * 256 + surfaceIndexY * 16 + surfaceIndexZ;//Y16 * Z16
            ushort typeID = buffer.Data[basePositionIndex];
          
            int xOffset = 0;
            //go right in z as long as they're the same typeID
            int zOffset = 0;

            int bitPositionZ = surfaceIndexZ + 1;
            int indexOffset = basePositionIndex + 1;
            // Mask for z + 1 in the same 16-bit half as the start bit; the run stops after z = 15,
            // at a missing bit or at a different type.
            int currentRightChecker = (bitPosition > 15 ? 1 << 16 : 1) << bitPositionZ;
            while (bitPositionZ < 16)
            {
              if ((current & currentRightChecker) == 0 || buffer.Data[indexOffset] != typeID)
                break;
              // Claimed z bits are cleared in the local copy, so the outer bit loop does not start
              // another quad on them.
              current = current & ~currentRightChecker;
              zOffset++;
              bitPositionZ++;
              indexOffset++;
              currentRightChecker = currentRightChecker << 1;
            }

            // Builds a mask of bits z through z + zOffset, e.g. z = 3 with zOffset = 2 gives bits
            // 3–5. Its 16-bit complement later clears exactly those bits of a row.
            int checker = (1 << surfaceIndexZ);//for the y axis
            for (int i2 = 0; i2 < zOffset; i2++)
            {
              checker = checker | (checker << 1);
            }
            int reverse16BitChunk = (~checker) & 0xffff;

            for (int cY = surfaceIndexY + 1; cY < 16; cY++)
            {
              //Check BitArray for mask (surfaces) check Overlapping
              int currentChecker;
              int chunkRow = 0;
              int surfArrayIncrement = cY - surfaceIndexY;
              int shiftAmount = 0;
              // The row right after a low-half start is the high half of the same int, whose
              // current bits live in current rather than surfacesData; every other row is read
              // from the plane.
              if (surfArrayIncrement == 1 && bitPosition < 16)
              {
                currentChecker = current >> 16;
              }
              else
              {
                int surfaceIndexBase = surfaceBitsStart + 8 * (blockPosition) + cY / 2;
                chunkRow = surfacesData[surfaceIndexBase];
                shiftAmount = (cY & 1) * 16;//0 for first shorter (16 bits) for 2nd
                currentChecker = chunkRow >> shiftAmount;
              }

              // The next row must have every bit of the run; one gap ends the growth along y.
              if (((currentChecker) & checker) != checker)
                break;

              int span = 0;
              int goFromIndex = basePositionIndex + 16 * surfArrayIncrement;
              // Every block of the run in that row must also have the start type; a mismatch ends
              // growth without claiming the row.
              while (span <= zOffset)
              {
                if (buffer.Data[goFromIndex + span] != typeID)
                  goto endZPlus;
                span++;
              }

              // Clears the run's bits. The 16-bit mask also drops everything above the row, which
              // the write-back restores from the untouched half.
              currentChecker = currentChecker & reverse16BitChunk;
              if (surfArrayIncrement == 1 && bitPosition < 16)
              {
                current = (current & 0xFFFF) | (currentChecker << 16);
              }
              else
              {
                if (shiftAmount != 0)
                  chunkRow = (chunkRow & 0xFFFF) | (currentChecker << 16);
                else
                  chunkRow = (chunkRow & unchecked((int)0xFFFF0000)) | (currentChecker);
                surfacesData[surfaceBitsStart + 8 * (blockPosition) + cY / 2] = chunkRow;
              }
              // Here xOffset counts the rows added along y.
              xOffset = xOffset + 1;
            }

            endZPlus:
            //begin quad creation
            Quad targetQuad;

            targetQuad.Type = typeID;

            // Each corner is 16 × the start block's index plus the side's corner byte. Byte bit 1
            // moves that corner zOffset blocks along z (16 per step), and bit 2 moves it xOffset
            // rows along y (256 per step).
            ushort initialQuadOffset = (ushort)(basePositionIndex * 16);
            var multiplicationFactor = texCornerIndexes[texBase];
            targetQuad.CornerA = (ushort)(initialQuadOffset + multiplicationFactor + (multiplicationFactor & 1) * 16 * zOffset + (multiplicationFactor & 2) * 128 * xOffset);
            multiplicationFactor = texCornerIndexes[texBase + 1];
            targetQuad.CornerB = (ushort)(initialQuadOffset + multiplicationFactor + (multiplicationFactor & 1) * 16 * zOffset + (multiplicationFactor & 2) * 128 * xOffset);
            multiplicationFactor = texCornerIndexes[texBase + 2];
            targetQuad.CornerC = (ushort)(initialQuadOffset + multiplicationFactor + (multiplicationFactor & 1) * 16 * zOffset + (multiplicationFactor & 2) * 128 * xOffset);
            multiplicationFactor = texCornerIndexes[texBase + 3];
            targetQuad.CornerD = (ushort)(initialQuadOffset + multiplicationFactor + (multiplicationFactor & 1) * 16 * zOffset + (multiplicationFactor & 2) * 128 * xOffset);


            //Writting to the quad at the right location
            *(quadBase + nextQuadIndex++) = targetQuad;
          }
        }
      }
      // Records how many quads were written for this side.
      buffer.SetQuadCount(surfaceSide, nextQuadIndex);
    }
    /// <summary>
    /// Greedy merge for y faces, whose plane is x by z. A run grows along z within the row as for x
    /// faces, then extends slice by slice along x while the same z bits of the same y row are set
    /// and of one type; xOffset counts those slices.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe void GatherQuadsY(BufferDataCollection buffer, int surfaceSide)
    {
      int[] surfacesData = buffer.bitsSurfaces.Data;
      Quad* quadBase = buffer.GetBaseQuadPtr(surfaceSide);
      int nextQuadIndex = 0;
      byte[] texCornerIndexes = buffer.CornerIndexOffsets;
      int texBase = surfaceSide * 4;
      BitArray surfaces = buffer.bitsSurfaces;
      int surfaceBitsStart = surfaceSide * 128;
      int surfaceBitsEnd = surfaceBitsStart + 128;

      //for each x
      for (int i = surfaceBitsStart; i < surfaceBitsEnd; i++)
      {
        int current = surfacesData[i];
        if (current == 0)
          continue;

        int surfaceIndexOriginal = i - surfaceBitsStart;
        int blockPosition = surfaceIndexOriginal / 8;//0-15
        int blockPositionY = 2 * (surfaceIndexOriginal % 8);
        //for each bit
        for (int bitPosition = 0; bitPosition < 32; bitPosition++)
        {
          if (((current >> bitPosition) & 1) != 0)
          {
            int surfaceIndexY = blockPositionY + bitPosition / 16;
            int surfaceIndexZ = bitPosition % 16;
            int basePositionIndex = blockPosition * 256 + surfaceIndexY * 16 + surfaceIndexZ;//Y16 * Z16
            ushort typeID = buffer.Data[basePositionIndex];
            int zOffset = 0;
            int xOffset = 0;
            //go right in z as long as they're the same typeID
            int bitPositionZ = surfaceIndexZ + 1;
            int currentRightChecker = (bitPosition > 15 ? 1 << 16 : 1) << bitPositionZ;
            int indexOffset = basePositionIndex + 1;
            while (bitPositionZ < 16)
            {
              if ((current & currentRightChecker) == 0 || buffer.Data[indexOffset] != typeID)
                break;
              current = current & ~currentRightChecker;
              zOffset++;
              bitPositionZ++;
              currentRightChecker = currentRightChecker << 1;
              indexOffset++;
            }
            // x+
            for (int sublocation = blockPosition + 1; sublocation < 16; sublocation++)
            {
              //Find the surface bits of the same row in the next x slice and check that they are exposed and of the same type
              int checkerMask = i * 32 + bitPosition + 256 * (sublocation - blockPosition);
              // The indexer addresses bit b of Data[i] as i * 32 + b, so 256 bits on (8 ints) is
              // the same y row and z in the next x slice. startLine is the matching block index,
              // 256 blocks on.
              int startLine = basePositionIndex + 256 * (sublocation - blockPosition);
              for (int xzRun = 0; xzRun <= zOffset; xzRun++)
              {
                // Bits and then types are all checked before any bit is cleared, so a slice that
                // fails is left untouched.
                if (!surfaces[checkerMask + xzRun])//use BitArray surface mask
                  goto endXPlus;
              }
              for (int xzRun = 0; xzRun <= zOffset; xzRun++)
              {
                if (buffer.Data[startLine + xzRun] != typeID)
                  goto endXPlus;
              }
              for (int xzRun = 0; xzRun <= zOffset; xzRun++)
              {
                // Claimed bits lie only in later slices, never in int i, so clearing them through
                // the array is enough.
                surfaces[checkerMask + xzRun] = false;
              }
              xOffset = xOffset + 1;
            }
            endXPlus:
            //Make quad now!
            Quad targetQuad;

            targetQuad.Type = typeID;

            ushort initialQuadOffset = (ushort)(basePositionIndex * 16);
            int multiplication = texCornerIndexes[texBase];
            // Same corner encoding, except byte bit 4 moves the corner xOffset slices along x,
            // 4096 per step (256 blocks × 16).
            targetQuad.CornerA = (ushort)(initialQuadOffset + multiplication + (multiplication & 1) * 16 * zOffset + (multiplication & 4) * 1024 * xOffset);
            multiplication = texCornerIndexes[texBase + 1];
            targetQuad.CornerB = (ushort)(initialQuadOffset + multiplication + (multiplication & 1) * 16 * zOffset + (multiplication & 4) * 1024 * xOffset);
            multiplication = texCornerIndexes[texBase + 2];
            targetQuad.CornerC = (ushort)(initialQuadOffset + multiplication + (multiplication & 1) * 16 * zOffset + (multiplication & 4) * 1024 * xOffset);
            multiplication = texCornerIndexes[texBase + 3];
            targetQuad.CornerD = (ushort)(initialQuadOffset + multiplication + (multiplication & 1) * 16 * zOffset + (multiplication & 4) * 1024 * xOffset);


            //Writting to the quad at the right location
            *(quadBase + nextQuadIndex++) = targetQuad;
          }
        }
      }
      buffer.SetQuadCount(surfaceSide, nextQuadIndex);
    }
    /// <summary>
    /// Greedy merge for z faces, whose plane is x by y. The run grows along y first, one row (16
    /// bits) at a time, then along x over the same column in later slices; zOffset here counts y
    /// rows.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe void GatherQuadsZ(BufferDataCollection buffer, int surfaceSide)
    {
      int[] surfacesData = buffer.bitsSurfaces.Data;
      Quad* quadBase = buffer.GetBaseQuadPtr(surfaceSide);
      int nextQuadIndex = 0;
      byte[] texCornerIndexes = buffer.CornerIndexOffsets;
      int texBase = surfaceSide * 4;
      BitArray surfaces = buffer.bitsSurfaces;
      int surfaceBitsStart = surfaceSide * 128;
      int surfaceBitsEnd = surfaceBitsStart + 128;

      //for each x
      for (int i = surfaceBitsStart; i < surfaceBitsEnd; i++)
      {
        int current = surfacesData[i];
        if (current == 0)
          continue;

        int surfaceIndexOriginal = i - surfaceBitsStart;
        int blockPosition = surfaceIndexOriginal / 8;//0-15
        int blockPositionY = 2 * (surfaceIndexOriginal % 8);
        //for each bit
        for (int bitPosition = 0; bitPosition < 32; bitPosition++)
        {
          if (((current >> bitPosition) & 1) != 0)
          {
            int surfaceIndexY = blockPositionY + bitPosition / 16;
            int surfaceIndexZ = bitPosition % 16;
            int basePositionIndex = blockPosition * 256 + surfaceIndexY * 16 + surfaceIndexZ;//Y16 * Z16
            ushort typeID = buffer.Data[basePositionIndex];
            int zOffset = 0;
            int xOffset = 0;
            //go up in y as long as they're the same typeID
            int bitPositionZ = surfaceIndexY + 1;
            // Bit index of the same z one row up; bitPositionZ tracks that row's y and stops
            // growth at 15.
            int zMask = i * 32 + bitPosition + 16;
            int ptrToNext = basePositionIndex + 16;
            while (bitPositionZ < 16)
            {
              if (!surfaces[zMask] || buffer.Data[ptrToNext] != typeID)
                break;
              surfaces[zMask] = false;
              // The first step from a low-half start clears the high half of int i, which the loop
              // holds in current, so the local copy must be cleared too; later rows sit in later
              // ints.
              if (zOffset == 0 && bitPosition < 16)
              {
                current = current & ~(65536 << surfaceIndexZ);
              }
              zOffset++;
              bitPositionZ++;
              zMask += 16;
              ptrToNext += 16;
            }
            // x+
            for (int sublocation = blockPosition + 1; sublocation < 16; sublocation++)
            {
              //Find the surface bits of the same column in the next x slice and check that they are exposed and of the same type

              int startLine = basePositionIndex + 256 * (sublocation - blockPosition);
              // Each later x slice is tested over the whole column: surface bits and block indexes
              // both step 16 per row, and all are cleared only after both checks pass.
              int checkerMask = i * 32 + bitPosition + 256 * (sublocation - blockPosition);
              for (int xzRun = 0; xzRun <= zOffset; xzRun++)
              {
                if (!surfaces[checkerMask + xzRun * 16])
                  goto endXPlus;
              }
              for (int xzRun = 0; xzRun <= zOffset; xzRun++)
              {
                if (buffer.Data[startLine + xzRun * 16] != typeID)
                  goto endXPlus;
              }

              for (int xzRun = 0; xzRun <= zOffset; xzRun++)
              {
                surfaces[checkerMask + xzRun * 16] = false;
              }
              xOffset = xOffset + 1;
            }

            endXPlus:
            //Make quad now!
            Quad targetQuad;

            targetQuad.Type = typeID;

            ushort initialQuadOffset = (ushort)(basePositionIndex * 16);
            int multiplication = texCornerIndexes[texBase];
            // Byte bit 2 moves the corner zOffset rows along y (256 per step), and bit 4 moves it
            // xOffset slices along x (4096 per step).
            targetQuad.CornerA = (ushort)(initialQuadOffset + multiplication + (multiplication & 2) * 128 * zOffset + (multiplication & 4) * 1024 * xOffset);
            multiplication = texCornerIndexes[texBase + 1];
            targetQuad.CornerB = (ushort)(initialQuadOffset + multiplication + (multiplication & 2) * 128 * zOffset + (multiplication & 4) * 1024 * xOffset);
            multiplication = texCornerIndexes[texBase + 2];
            targetQuad.CornerC = (ushort)(initialQuadOffset + multiplication + (multiplication & 2) * 128 * zOffset + (multiplication & 4) * 1024 * xOffset);
            multiplication = texCornerIndexes[texBase + 3];
            targetQuad.CornerD = (ushort)(initialQuadOffset + multiplication + (multiplication & 2) * 128 * zOffset + (multiplication & 4) * 1024 * xOffset);


            //Writting to the quad at the right location
            *(quadBase + nextQuadIndex++) = targetQuad;
          }
        }
      }
      // Records how many quads were written for this side.
      buffer.SetQuadCount(surfaceSide, nextQuadIndex);
    }
  }
}
