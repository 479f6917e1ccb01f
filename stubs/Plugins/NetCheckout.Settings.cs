// Stand-in for the payment plug-in's settings asset, which NetCheckout.BaseClient loads from
// Resources "Config/Settings". No member of it is used.
using UnityEngine;

namespace NetCheckout
{
    public class Settings : ScriptableObject
    {
    }
}
