/*
 * Declares an assembly-internal three-value mode whose members are explicitly numbered 0 to 2.
 */
namespace SimpleSignman.Internal;

internal enum InternalMode
{
    First = 0,
    Second = 1,
    Third = 2,
}
