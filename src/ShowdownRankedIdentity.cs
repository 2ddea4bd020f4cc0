/*
 * Supplies two identifiers: a device hash that stays the same across runs on one device, and a
 * random instance id that stays fixed for the life of the process.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Showdown31
{
    public static class ShowdownRankedIdentity
    {
        static readonly string ProcessInstanceId = Guid.NewGuid().ToString("N");
        const string DeviceSalt = "31Showdown-Ranked-Device-v1";

        public static string DeviceHash
        {
            get
            {
                var raw = SystemInfo.deviceUniqueIdentifier;
                if (string.IsNullOrWhiteSpace(raw))
                    raw = SystemInfo.deviceName + "|" + SystemInfo.operatingSystem;
                using (var sha = SHA256.Create())
                {
                    // Salting and SHA-256 give 32 bytes, each written as two lowercase hex digits,
                    // so the result is always 64 characters long.
                    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(DeviceSalt + "|" + raw));
                    var chars = new StringBuilder(64);
                    foreach (var value in bytes) chars.Append(value.ToString("x2"));
                    return chars.ToString();
                }
            }
        }

        public static string InstanceId => ProcessInstanceId;
    }
}
