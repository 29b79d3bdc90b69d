/*
 * Two platform kinds; Legacy, value zero, is the default.
 */
namespace UpdateService
{
    public enum PlatformEnum
    {
        Legacy,
        Win10
    }
}
