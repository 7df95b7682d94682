/*
 * Forwards file existence checks to System.IO.File.Exists.
 */
namespace Utils {
    public static class File {
        public static bool Exists(string Path) {
            return System.IO.File.Exists(Path);
        }
    }
}
