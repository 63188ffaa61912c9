using System.Linq;

namespace FairyRace
{
    /// <summary>A job that sends the party somewhere pays the way there and back: the keeper's passage out, and the
    /// way-home portal of the place the job is in back to the keeper.</summary>
    public static class FefQuestTravel
    {
        /// <summary>Follows FastTravel: only an explicit false turns it off.</summary>
        public static bool On => FefRealmPlus.FastTravel == null || FefRealmPlus.FastTravel.Value;

        /// <summary>The realm key a job takes you to, or null: the place to clear, or where the letter or the
        /// traveller must go.</summary>
        public static string Dest(RQuest q)
        {
            if (q == null) return null;
            string dest = q.Type == "clear" ? q.Realm
                : q.Type == "deliver" || q.Type == "escort" ? (q.Target ?? "").Split(':')[0] : null;
            return string.IsNullOrEmpty(dest) ? null : dest;
        }

        /// <summary>Whether the player took this job.</summary>
        public static bool MineQ(RQuest q, Player p)
        {
            return q != null && p != null && q.Status == "accepted" && q.AcceptedBy == RQuest.E(p.GetPlayerName());
        }

        /// <summary>The player's job whose place they stand in, or null.</summary>
        public static RQuest JobHere(Player p)
        {
            string here = p != null ? FefRealm.InstanceAt(p.transform.position)?.Key : null;
            if (here == null) return null;
            return FefRealmPlus.QuestList.FirstOrDefault(q => MineQ(q, p) && Dest(q) == here);
        }

        /// <summary>The player's job that pays a trip to this realm, or null: out to the job's place while it isn't
        /// done, or from the job's place back to the keeper who gave it.</summary>
        public static RQuest FreeFor(string realm, Player p)
        {
            if (realm == null || p == null) return null;
            RQuest here = JobHere(p);
            if (here != null && here.Giver == realm) return here;
            return FefRealmPlus.QuestList.FirstOrDefault(q => MineQ(q, p) && !q.Done && Dest(q) == realm);
        }

        /// <summary>Back to the keeper who gave the job here, free. The first line says where to.</summary>
        public static string Return(Player p)
        {
            RQuest j = JobHere(p);
            if (j == null) return "You have no job in this place.";
            return "Back to " + FefRealmPlus.RealmName(j.Giver) + (j.Done ? " - collect your pay." : ".") + "\n" + FefRealmTravel.Go(j.Giver, true);
        }
    }
}
