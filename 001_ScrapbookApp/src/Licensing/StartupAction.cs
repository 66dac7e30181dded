/*
 * Enumerates exactly two startup choices: prompt for a key, or allow and revalidate.
 */
namespace Scrapbook.App.Licensing;

public enum StartupAction
{
    PromptForKey,
    AllowAndRevalidateInBackground
}
