namespace Program.Tests.Blazor;

/// <summary>
/// The application's resource in these tests (AppTexts.resx), as Resource is the program's.
/// </summary>
public class AppTexts
{
}
