/*
 * Six explicit states; Unloaded is 0, so it is the default.
 */
namespace RevLink
{
    public enum NativeImportState
    {
       Unloaded = 0,
       Loaded = 1,
       MissingMaterials = 2,
       ParameterError = 3,
       FamilyExists = 4,
       NoErrors = 5,
    }
}
