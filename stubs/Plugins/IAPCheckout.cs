// Stand-in for the app store's in-app purchase checkout component. PlayIntroSound only enables it on
// store builds; the store is not rebuilt, so it takes no payment and never reports one (unpaid).
using UnityEngine;

public class IAPCheckout : MonoBehaviour
{
}
