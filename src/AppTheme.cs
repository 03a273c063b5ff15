/*
 * Lists the two theme values, Light and Dark.
 */
namespace UdpSendTool
{
    public enum AppTheme
    {
        Light,
        Dark
    }
}
