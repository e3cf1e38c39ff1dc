/*
 * Turns this object every late frame to copy the main camera's rotation.
 */
using UnityEngine;

namespace WeltaVik {
    internal sealed class ArenaMarkerBillboard : MonoBehaviour {
        private void LateUpdate() {
            var main=Camera.main; if(main!=null) transform.rotation=main.transform.rotation;
        }
    }
}
