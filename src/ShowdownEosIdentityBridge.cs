/*
 * Passes an EOS product user ID, paired with this device's name, to the manager returned by
 * ShowdownAccountManager.EnsureExists.
 */
using UnityEngine;

namespace Showdown31
{
    public sealed class ShowdownEosIdentityBridge : MonoBehaviour
    {
        public void PublishProductUserId(string productUserId)
        {
            var manager = ShowdownAccountManager.EnsureExists();
            manager.SetCurrentEosProductUserId(productUserId, SystemInfo.deviceName);
        }
    }
}
