/*
 * Input kinds; File has no explicit value, so it follows Text as 5.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;

public enum InputType
{
    Date = 0,
    Email = 1,
    Number = 2,
    Password = 3,
    Text = 4,

    File,
}
