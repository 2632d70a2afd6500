/*
 * Lists login prompting modes; 0, the enum's default value, prompts only when needed.
 */
using System.Runtime.InteropServices;

namespace GroupwareTypeLibrary
{
    [TypeIdentifier("e775d180-d9fb-11ce-b6f9-00608c84e1c4", "GroupwareTypeLibrary.LoginConstants")]
    public enum LoginConstants
    {
        egwPromptIfNeeded = 0,
        egwNeverPrompt = 1,
        egwAllowPasswordPrompt = 2
    }
}
