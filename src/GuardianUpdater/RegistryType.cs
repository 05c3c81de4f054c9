/*
 * Names the registry hives that RegistryUtils maps to root keys.
 */
namespace GuardianUpdater
{
    public enum RegistryType
    {
        LocalMachine,
        CurrentUser,
        ClassesRoot,
        Users,
        CurrentConfig
    }
}
