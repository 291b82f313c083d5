/*
 * Gives each caller a fresh, randomly named directory under the system temp folder's revlink-tests
 * directory.
 */
using System.IO;

namespace RevLink.Tests
{
    static class TestFolder
    {
        public static string Create()
        {
            var path = Path.Combine(Path.GetTempPath(), "revlink-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
