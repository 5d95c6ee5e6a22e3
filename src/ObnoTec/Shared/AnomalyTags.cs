/*
 * Holds a shared namespaced key, alarm_immune, built under the one namespace string declared here.
 */
using Dawn;

namespace ObnoTec.Shared;

internal static class AnomalyTags
{
    internal const string Namespace = "zenririx_monsters";

    internal static readonly NamespacedKey AlarmImmune = NamespacedKey.From(Namespace, "alarm_immune");
}
