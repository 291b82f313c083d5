/*
 * Four states; Unknown is 0, the default for an unset field.
 */
namespace RevLink
{
    public enum FileVersionState
    {
        Unknown = 0,
        Higher = 1,
        Incompatible = 2,
        Compatible = 3
    }
}
