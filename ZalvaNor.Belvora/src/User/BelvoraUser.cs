/*
 * Holds a user's identity and contact data plus the nested UserDetails, and supports comparing and
 * merging records. IsEqual decides identity by UserID alone, and OverrideValues copies another
 * record's values into this instance after guarding against null and self-assignment.
 */
using ZalvaNor.Belvora.User;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Achievement;
using ZalvaNor.Util;
using ZalvaNor.Serialization;

namespace ZalvaNor.Belvora.User
{
    [SerializeClass(2)]
    public class BelvoraUser : IOverride<BelvoraUser>
    {
        //Basic information about a user.

        [Serialize(0)]
        public ulong UserID { get; set; }

        [Serialize(1)]
        public string UserName { get; set; }

        [Serialize(2)]
        public string UserEmailAddress { get; set; }

        [Serialize(3)]
        public UserDetails UserDetails { get; set; }

        public bool IsEqual(BelvoraUser other)
        {
            if (other == null)
                return false;
            
            if (this == other)
                return true;
            
            // Name, email and UserDetails may all differ and the two users still count as equal.
            return UserID == other.UserID;
        }

        public void OverrideValues(BelvoraUser other)
        {
            if (other == null)
                return;
            
            if (this == other)
                return;
            
            UserID = other.UserID;
            UserName = other.UserName;
            UserEmailAddress = other.UserEmailAddress;

            // The field takes whatever OverrideReference returns, so it may end up holding a
            // different instance than before.
            UserDetails = OverrideUtil.OverrideReference<UserDetails>(
                UserDetails, other.UserDetails);
        }

        /// <summary>
        /// UserDetails is left out of the text, and a null name or email prints as the word null.
        /// </summary>
        public override string ToString(){
            return "[BelvoraUser] " + 
                string.Format("UserID: {0}, ", UserID) +
                "UserName: " + (UserName ?? "null") + ", UserEmailAddress: " +
                (UserEmailAddress ?? "null");
        }
    }
}
