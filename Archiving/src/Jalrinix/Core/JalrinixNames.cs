namespace Jalrinix.Core;

/// <summary>
/// Manifest profile id of the maximum-compression profile (profile byte 2), the manifest default.
/// </summary>
public static class JalrinixProfiles
{
    public const string JalrinixMax = "max";
}

/// <summary>
/// Codec id of a stored block, valid in every manifest version.
/// </summary>
public static class JalrinixSupportCodecs
{
    public const string Store = "store";
}

/// <summary>
/// Transform id of an untransformed block.
/// </summary>
public static class JalrinixBlockTransforms
{
    public const string Direct = "none";
}
