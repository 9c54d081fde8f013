/*
 * Holds two process-wide static boolean flags, both false until some code sets them.
 */
namespace GARDAREN.MELVATOR.DataConverter.GARDAREN_FDRV
{
    internal class ServerModeFlags
    {
        public static bool IsInServerMode { get; set; }

        public static bool ExitServerMode { get; set; }
    }
}
