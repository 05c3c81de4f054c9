/*
 * Seven component names numbered 0 to 6; None, which is 0, is the default value of the type.
 */
namespace CrashReporter
{
    public enum WindowsLogonComponent
    {
        None,
        Provider,
        Manager,
        Updater,
        UpdateChecker,
        MFAUtils,
        LocalServer
    }
}
