/*
 * Lists the three compression profiles that a caller can choose between.
 */
namespace Jalrinix.Core;

public enum CompressionProfile
{
    Fast,
    Balanced,
    Small,
}
