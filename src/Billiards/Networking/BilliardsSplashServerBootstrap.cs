/*
 * When this process should act as a server, clears leftover LAN match state, sets the dedicated
 * match cap, requests dedicated mode and boots the listener with no tables yet. An execution order
 * of -100 puts this Awake ahead of default-order scripts.
 */
using System.Collections;
using UnityEngine;

namespace Billiards.Networking
{
    [DefaultExecutionOrder(-100)]
    public class BilliardsSplashServerBootstrap : MonoBehaviour
    {
        public bool runAsServerInEditor = true;

        /// <summary>
        /// Read once in Awake and passed to SetDedicatedMaxMatches, so later changes have no
        /// effect.
        /// </summary>
        public int maxSimultaneousGames = 4;

        private void Awake()
        {
            // When this returns false the component does nothing and the scene continues as a
            // client.
            if (!BilliardsNetworkBootstrap.ShouldRunAsServer(runAsServerInEditor)) return;

            BilliardsLanMatch.ClearPending();
            BilliardsLanMatch.ClearMatchJoin();
            BilliardsNetworkBootstrap.SetDedicatedMaxMatches(maxSimultaneousGames);
            BilliardsNetworkBootstrap.RequestDedicatedServer();

            // Keeps the server updating while its window is unfocused.
            Application.runInBackground = true;
            Debug.Log("[BilliardsNet] Splash server path → on-demand tables (9Ball/8Ball/3Balls/Straight/Snooker, cap=" + BilliardsNetworkBootstrap.DedicatedMaxMatches + ") + StartServer (Kcp 7777). Toggle runAsServerInEditor OFF on Splash for client Editor.");
            StartCoroutine(StartDedicatedOnDemand());
        }

        private IEnumerator StartDedicatedOnDemand()
        {
            // The coroutine has no yield before yield break, so both boot calls run synchronously
            // inside StartCoroutine during Awake.
            BilliardsNetworkBootstrap.BeginDedicatedServerBoot();
            BilliardsNetworkBootstrap.FinishDedicatedOnDemandBootstrap();
            Debug.Log("[BilliardsNet] Dedicated listening with 0 tables (Splash kept as base scene, cap=" + BilliardsNetworkBootstrap.DedicatedMaxMatches + ").");
            yield break;
        }
    }
}
