/*
 * Bump texture path, rotation and amount keys, in the same order as RevitConstants.
 */
namespace RevLink
{
    public static class RevlinkConstants
    {
        public const string cet_bump_map_path = "Bump.Texture_Path";
        public const string cet_bump_map_rotation = "Bump.Rotation";
        public const string cet_bump_amount = "Bump.Amount";
    }
}
