/*
 * Revit bump asset property names; dotted ones name a channel, then a property of its connected
 * bitmap.
 */
namespace RevLink
{
    public static class RevitConstants
    {
        public const string rvt_bump_map = "generic_bump_map.unifiedbitmap_Bitmap";
        public const string rvt_bump_map_rotation = "generic_bump_map.texture_WAngle";
        public const string rvt_bump_amount = "generic_bump_amount";
    }
}
