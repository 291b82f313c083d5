/*
 * Two-value enum naming an archive direction: Zip or Unzip.
 */
namespace RevLink
{
    public enum ArchiveMode
    {
        Zip,
        Unzip
    }
}
