using System;
using System.Collections;

namespace Ru.RenleRen.Helpers;

///<summary>One flag for each block of an image, indexed by a long block number.</summary>
public class BoolArray
{
    private readonly BitArray bits;

    public BoolArray(long count)
    {
        bits = new BitArray((int)count);
    }

    public bool Get(long idx)
    {
        return bits.Get((int)idx);
    }
}
