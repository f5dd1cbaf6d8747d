/*
 * Records one span during which a player used a client. A new instance starts at the current UTC
 * time, and its TimeUsageEnd is DateTime.MaxValue, which PlayerInSession reads as a usage still in
 * progress.
 */
using System;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Util;
using ZalvaNor.Serialization;

namespace ZalvaNor.Belvora.User
{
    [SerializeClass(1)]
    public class PlayerClientUsage : IOverride<PlayerClientUsage>
    {
        [Serialize(0)]
        public BelvoraClient UsedClient { get; set; }

        [Serialize(1)]
        public DateTime TimeUsageStart { get; set; } =
            DateTime.UtcNow;

        [Serialize(2)]
        public DateTime TimeUsageEnd { get; set; } =
            DateTime.MaxValue;

        public bool IsEqual(PlayerClientUsage other)
        {
            if (other == null)
                return false;
            
            if (this == other)
                return true;
            
            // Equal only when client, start time and end time all match.
            return UsedClient.IsEqual(other.UsedClient) &&
                TimeUsageStart == other.TimeUsageStart &&
                TimeUsageEnd == other.TimeUsageEnd;
        }

        public void OverrideValues(PlayerClientUsage other)
        {
            if (other == null)
                return;
            
            if (this == other)
                return;
            
            // A mismatch is only logged; the method goes on and still copies both timestamps
            // below.
            if (!OverrideUtil.IsReferenceEqual(UsedClient, other.UsedClient))
            {
                Log.LogError(
                    string.Format(
                        "{0} The other client was not equal!", this));
            }

            // The client's own values are merged only when this side has a client that IsEqual
            // reports as the same; otherwise UsedClient stays unchanged and is never replaced by
            // the other's instance.
            if (UsedClient != null && UsedClient.IsEqual(other.UsedClient))
                UsedClient.OverrideValues(other.UsedClient);
            
            TimeUsageStart = other.TimeUsageStart;
            TimeUsageEnd = other.TimeUsageEnd;
        }

        public override string ToString()
        {
            return string.Format(
                "[PlayerClientUsage] Player using client: {0}\n" +
                "from {1} until {2}.", UsedClient, TimeUsageStart,
                    TimeUsageEnd);
        }
    }
}
