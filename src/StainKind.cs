/*
 * The three kinds of stain: a splat thrown onto a surface, a pool that spreads on a floor, and a
 * drip that runs down a wall.
 */
namespace BetterBlood;

internal enum StainKind
{
    Splat,
    Pool,
    Drip,
}
