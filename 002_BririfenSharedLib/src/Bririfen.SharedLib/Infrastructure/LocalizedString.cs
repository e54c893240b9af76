/*
 * Looks up a resource string by key in AppResources using AppResources.Culture. A null, empty or
 * whitespace key returns an empty string without any lookup.
 */
using Bririfen.SharedLib.Resources;

namespace Bririfen.SharedLib.Infrastructure
{
    public static class LocalizedString
    {
        public static string GetString(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            return AppResources.ResourceManager.GetString(key, AppResources.Culture);
        }
    }
}
