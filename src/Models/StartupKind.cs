/*
 * Seven kinds of startup entry: registry, startup folder, scheduled task, service.
 */
namespace DriveSpacer.Models;

public enum StartupKind
{
    RegistryUser,
    RegistryMachine,
    RegistryMachine32,
    StartupFolderUser,
    StartupFolderCommon,
    ScheduledTask,
    Service,
}
