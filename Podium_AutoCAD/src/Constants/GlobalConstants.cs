/*
 * Holds one shared string constant, PODIUM_APP_NAME, for use across the add-in.
 */
namespace Podium_AutoCAD.Constants
{
    public static class GlobalConstants
    {
        public const string PODIUM_APP_NAME = "PODIUM_DATA";
    }
}
