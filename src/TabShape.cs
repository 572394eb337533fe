/*
 * Lists tab shapes. Straight is 0, the default-initialised value.
 */
using CalneDex;
using System.Numerics;

namespace CalneDex
{
    public enum TabShape
    {
        Straight = 0,
        Wedge = 1
    }
}
