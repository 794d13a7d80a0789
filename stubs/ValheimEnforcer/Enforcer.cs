// Stand-in for the Enforcer plugin: a loaded plugin whose character database knows the accounts
// listed one a line in <config>/ValheimEnforcer/accounts.txt.
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace ValheimEnforcer
{
    [BepInPlugin("ValheimEnforcer", "ValheimEnforcer", "1.0.0")]
    public sealed class EnforcerPlugin : BaseUnityPlugin
    {
        void Awake() { Logger.LogInfo("Enforcer stand-in loaded; accounts from " + modules.character.CharacterSaves.File); }
    }
}

namespace ValheimEnforcer.modules.character
{
    public static class CharacterSaves
    {
        internal static string File { get { return Path.Combine(Paths.ConfigPath, "ValheimEnforcer", "accounts.txt"); } }

        public static IEnumerable<string> Accounts()
        {
            return System.IO.File.Exists(File) ? System.IO.File.ReadAllLines(File) : new string[0];
        }
    }
}
