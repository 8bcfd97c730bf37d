// Replacement for the Jotunn library: the mod GUID the plug-in depends on and the localization
// manager that hands each mod its own localization.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly Dictionary<Assembly, CustomLocalization> localizations = new Dictionary<Assembly, CustomLocalization>();

        /// <summary>The calling mod's localization, made on its first call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            if (!localizations.TryGetValue(mod, out CustomLocalization localization))
            {
                localization = new CustomLocalization();
                localizations[mod] = localization;
            }
            return localization;
        }
    }
}
