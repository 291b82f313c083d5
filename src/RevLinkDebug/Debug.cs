/*
 * On() always returns false, so debug mode reports as off.
 */
namespace RevLinkDebug {
    class Debug {

        public static bool On() {
            return false;
        }
    }
}
