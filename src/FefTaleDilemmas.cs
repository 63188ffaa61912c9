/*
 * Holds a fixed catalogue of moral dilemmas as plain data. Each TaleDilemma pairs a short id and a
 * spoken question with three or four TaleChoice entries. Each choice bundles the text shown once
 * it is picked, tag strings, a one-line deed, signed shifts to five counters, and optional
 * follow-on hooks. Nothing here picks, rolls or applies a choice: FefTaleDilemmas.All is a static
 * list built once when the class is first touched, and Count reports its size. The strings keep
 * brace placeholders such as {agents}, {place}, {role}, {faction}, {holdout} and {other}, which
 * this file never replaces.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // every choice has consequences. "Returns" is the branch that comes back
    // later: the ally you made or the grudge you left behind.
    // "act" choices may carry a skill check: roll succeeds -> Reply,
    // fails -> FailReply/FailTags instead.
    public class TaleChoice
    {
        /// <summary>
        /// Label is the option as the player sees it, and it can carry placeholders too, as in
        /// "Hand him to {faction} for judgement.". Reply is used on success for checked choices and
        /// on its own for the rest.
        /// </summary>
        public string Label, Reply;              // reply = the DM's beat after you choose
        /// <summary>
        /// The format is comma-separated words with no spaces, taken from mercy, good, lawful,
        /// brave, cruel, evil, chaotic and greed. A single choice can write up to three, as in
        /// "good,brave,mercy".
        /// </summary>
        public string Tags;                      // memory tags this choice writes
        /// <summary>
        /// Each deed is written without a subject and opens with a past-tense verb, for example
        /// "freed a captured servant of the enemy at {place}...". Placeholders such as {place} and
        /// {faction} stay in it.
        /// </summary>
        public string Deed;                      // one-line memory for the band log
        /// <summary>
        /// These are signed deltas that default to zero when a choice omits them. Across this
        /// catalogue they run Threat -1..1, Faction -2..1, Holdout -3..3, Lead -2..3 and Coins
        /// -30..60. The tithe "pay their share ourselves" choice is the only one that takes coins
        /// away (Coins = -30). The "Expose him" choice pairs Faction -2 with Lead 2.
        /// </summary>
        public int Threat, Faction, Holdout, Lead, Coins;
        /// <summary>
        /// Trail is set only on the five choices whose Reply hands over the enemy's location:
        /// freeing the prisoner, chaining him, clearing {holdout}, sending the spy back, and
        /// exposing the traitor.
        /// </summary>
        public bool Trail;
        /// <summary>
        /// Returns is "ally", "grudge" or left null. Two choices make an ally (the freed captive
        /// and the sheltered deserter), and four leave a grudge. ReturnName names that figure and
        /// may hold a placeholder, as in "{holdout}'s kin".
        /// </summary>
        public string Returns, ReturnName;       // the branch and how it arrives
        /// <summary>
        /// A null Check means the choice has no roll. The skills used here are Intimidation,
        /// Investigation and Persuasion.
        /// </summary>
        public Skill? Check;
        /// <summary>
        /// Dc only matters alongside a Check. The values here are 12, 13 and 14, with 14 on the
        /// blackmail choice that also pays the most (Coins = 60).
        /// </summary>
        public int Dc;
        /// <summary>
        /// Every checked choice supplies a FailReply and sets FailTags to an empty string rather
        /// than null. Unchecked choices leave both null. There is no failure variant of Deed,
        /// Returns, Trail or the numeric shifts, so each checked choice carries only one set of
        /// those.
        /// </summary>
        public string FailReply, FailTags;
    }

    // a dilemma: an id, the DM's question and the choices on offer
    public class TaleDilemma
    {
        /// <summary>
        /// The ids are short lowercase keys, and all eight in this list are distinct.
        /// </summary>
        public string Id;
        /// <summary>
        /// The whole line is spoken dialogue, so the escaped quotes belong to the text. It frames
        /// the choices and names the stakes with the same placeholders the choices use.
        /// </summary>
        public string Ask;                       // the DM's put-it-to-you line
        /// <summary>
        /// Each dilemma holds three or four choices. The prisoner and scapegoat dilemmas have four,
        /// and every other dilemma has three, in the order written.
        /// </summary>
        public TaleChoice[] Choices;
    }

    /// <summary>
    /// The class keeps no state other than the list, and it offers no lookup by Id. Callers read
    /// All directly.
    /// </summary>
    public static class FefTaleDilemmas
    {
        /// <summary>
        /// The entries appear in the list in the order they are declared: prisoner, scapegoat,
        /// stores, deserter, bribe, tithe, vengeance, relicclaim. Adding a dilemma means appending
        /// another initializer here, with an Id that does not clash with the existing ones.
        /// </summary>
        public static readonly List<TaleDilemma> All = new List<TaleDilemma>
        {
            new TaleDilemma { Id = "prisoner",
                Ask = "\"There's one more thing. We caught one of {agents} skulking by the {building}. Young. Scared. He says he'll tell you where the rest are if we let him go. The others want him hanged in the square. What do we do with him?\"",
                Choices = new[] {
                    new TaleChoice { Label = "Let him go - in exchange for the truth.", Tags = "mercy,good", Deed = "freed a captured servant of the enemy at {place} in exchange for the truth", Trail = true, Returns = "ally", ReturnName = "the freed captive of {place}", Reply = "\"Your mercy, your risk.\" The boy tells you everything, weeping, then runs and doesn't look back. \"I hope he remembers this,\" the {role} mutters." },
                    new TaleChoice { Label = "Hand him to {faction} for judgement.", Tags = "lawful", Deed = "handed a prisoner to {faction} at {place}", Faction = 1, Coins = 15, Reply = "\"The law, then.\" {faction} take him away, and pay you a bounty for the trouble. Whatever he knew goes with him." },
                    new TaleChoice { Label = "Make him lead us there. In chains.", Tags = "lawful,brave", Deed = "made a prisoner lead them to his comrades at {place}", Trail = true, Check = Skill.Intimidation, Dc = 12,
                        Reply = "Under your eye, he talks: every path, every guard. \"Clever,\" says the {role}. \"Cruel, but clever.\"",
                        FailReply = "He spits at your feet and won't say a word. \"Well,\" says the {role}, \"that went badly.\"", FailTags = "" },
                    new TaleChoice { Label = "Hang him. Let {agents} see what's coming.", Tags = "cruel,evil", Deed = "hanged a captured boy in the square at {place} as a warning", Threat = -1, Lead = -1, Returns = "grudge", ReturnName = "the hanged boy's brother", Reply = "It's done before noon. The square goes silent. Some of {agents} desert that night - and somebody's brother swears an oath." } } },
            new TaleDilemma { Id = "scapegoat",
                Ask = "\"People are frightened, and frightened people want someone to blame. They've settled on {holdout}. A mob is gathering. If you don't step in, they'll drag {holdout} out tonight.\"",
                Choices = new[] {
                    new TaleChoice { Label = "Stand between them and the mob.", Tags = "good,brave,mercy", Deed = "stood between a frightened mob and {holdout} at {place}", Holdout = 3, Faction = -1, Reply = "You stand in the doorway with your weapons sheathed. Torches waver. One by one the crowd goes home. {holdout} can't stop shaking." },
                    new TaleChoice { Label = "Find the truth before nightfall.", Tags = "lawful,good", Deed = "found the truth that cleared {holdout} at {place}", Check = Skill.Investigation, Dc = 13, Holdout = 2, Trail = true,
                        Reply = "You go through every scrap of evidence. It wasn't {holdout} - and the real tracks lead straight to where {agents} are hiding.",
                        FailReply = "You find nothing in time. The mob comes anyway, and you barely talk them down. {holdout} will never trust this place again.", FailTags = "" },
                    new TaleChoice { Label = "Let the mob have their way.", Tags = "evil,cruel", Deed = "let a mob drag {holdout} out at {place}", Holdout = -3, Faction = 1, Returns = "grudge", ReturnName = "{holdout}'s kin", Reply = "You look away. The screaming stops eventually. The {role} won't meet your eyes after that, but the crowd cheers your name." },
                    new TaleChoice { Label = "Whisk {holdout} out of town - for a fee.", Tags = "chaotic,greed", Deed = "smuggled {holdout} out of {place} for coin", Holdout = 1, Coins = 25, Reply = "{holdout} presses a purse into your hand at the edge of town and disappears into the dark. The mob finds an empty house." } } },
            new TaleDilemma { Id = "stores",
                Ask = "\"The winter stores. {agents} have been at them - spoiled, cursed, I don't know. If we burn the granary, whatever is in there dies with it. If we don't... we might save enough to eat. Or we might feed it.\"",
                Choices = new[] {
                    new TaleChoice { Label = "Burn it. All of it.", Tags = "lawful,brave", Deed = "burned the tainted stores of {place}", Threat = -1, Lead = -1, Reply = "The fire roars all night. Whatever {agents} hid in there screams as it burns. The village will be hungry this winter - but alive." },
                    new TaleChoice { Label = "Save what can be saved, sack by sack.", Tags = "good,mercy", Deed = "sorted the tainted stores of {place} by hand to save the harvest", Threat = 1, Lead = 2, Reply = "It takes all night and something in the dark bites you twice. You save two-thirds of the grain. The {role} weeps. Somewhere, {agents} grow bolder." },
                    new TaleChoice { Label = "Sell the good grain before word gets out.", Tags = "greed,evil", Deed = "sold the last good grain of {place} for their own profit", Coins = 40, Lead = -2, Reply = "A merchant pays well and asks no questions. Your purse is heavy. The village's bellies won't be." } } },
            new TaleDilemma { Id = "deserter",
                Ask = "\"A woman came to me last night - one of {agents}, or she was. She wants out. If we hide her, they'll come looking. If we hand her over to {faction}, they'll pay. If you use her... well. She knows how they think.\"",
                Choices = new[] {
                    new TaleChoice { Label = "Hide her. Everyone deserves a second chance.", Tags = "good,mercy,chaotic", Deed = "sheltered a deserter from {agents} at {place}", Returns = "ally", ReturnName = "the deserter you sheltered", Faction = -1, Reply = "She cries when you tell her. \"I won't forget this. Not ever.\" The {role} shakes their head - and fetches her a blanket." },
                    new TaleChoice { Label = "Hand her over to {faction}.", Tags = "lawful", Deed = "handed a deserter to {faction} at {place}", Faction = 1, Coins = 20, Reply = "{faction} take her in chains, and pay. \"Justice,\" the {role} says. It doesn't sound like they believe it." },
                    new TaleChoice { Label = "Send her back in as our spy.", Tags = "chaotic,brave", Deed = "sent a deserter back among {agents} as a spy", Trail = true, Check = Skill.Persuasion, Dc = 13, Returns = "grudge", ReturnName = "the spy you sent back",
                        Reply = "She agrees, pale and shaking. By dawn a note comes back: every position, every guard. You never hear from her again.",
                        FailReply = "She refuses, and slips away in the night. You can only hope she keeps quiet.", FailTags = "" } } },
            new TaleDilemma { Id = "bribe",
                Ask = "\"I'll be honest with you, because someone should be. One of {faction} has been taking coin from {agents} to look the other way. He came to me this morning with a purse: for you, if you leave his name out of it.\"",
                Choices = new[] {
                    new TaleChoice { Label = "Take the purse. Everyone has a price.", Tags = "greed,evil", Deed = "took a bribe to protect a traitor of {faction} at {place}", Coins = 35, Faction = 1, Reply = "The purse is heavy and smells of rot. Somewhere a man sleeps easier. The {role} watches you pocket it and says nothing." },
                    new TaleChoice { Label = "Expose him in front of everyone.", Tags = "lawful,good,brave", Deed = "exposed a traitor in {faction} at {place}", Faction = -2, Lead = 2, Trail = true, Reply = "You drag the truth into the square. He breaks - and names the place where he meets {agents}. {faction} will not forgive the shame." },
                    new TaleChoice { Label = "Squeeze him for more.", Tags = "chaotic,evil,greed", Deed = "blackmailed a traitor of {faction} at {place}", Coins = 60, Faction = -1, Check = Skill.Intimidation, Dc = 14, Returns = "grudge", ReturnName = "the blackmailed traitor",
                        Reply = "He pays twice what he offered, white-faced. You've made a dangerous enemy, but a rich afternoon.",
                        FailReply = "He laughs in your face. \"Prove it.\" You can't - and now he knows you tried.", FailTags = "" } } },
            new TaleDilemma { Id = "tithe",
                Ask = "\"{villain} sent terms. Pay what they ask - every family gives something - and they'll pass us by. Some want to pay. Some want to fight. They're asking what you think. They'll do what you say.\"",
                Choices = new[] {
                    new TaleChoice { Label = "We'll pay their share ourselves.", Tags = "good,mercy", Deed = "paid {place}'s tribute out of their own purse", Coins = -30, Lead = 3, Reply = "You empty your purse onto the table. The room goes quiet, then loud. Nobody in {place} will ever let you buy a drink again." },
                    new TaleChoice { Label = "No tribute. We fight.", Tags = "brave,chaotic", Deed = "told {place} to refuse {villain}'s tribute and fight", Threat = 1, Faction = 1, Reply = "A cheer goes up, ragged and frightened. {agents} will come harder now. But they'll come to people who stood up." },
                    new TaleChoice { Label = "Pay it. Survival first.", Tags = "lawful", Deed = "advised {place} to pay {villain}'s tribute", Threat = -1, Faction = -1, Reply = "Heads bow. The tribute goes out at dawn. {agents} take it and pull back some of their numbers. The village is poorer, and ashamed, and alive." } } },
            new TaleDilemma { Id = "vengeance",
                Ask = "\"The families of the ones taken - they want to come with you. Farmers with pitchforks, a smith with a hammer. They'll die, most of them. But they say it's their right. I can't stop them. You might.\"",
                Choices = new[] {
                    new TaleChoice { Label = "Let them come. It's their fight too.", Tags = "chaotic,brave", Deed = "let the grieving families of {place} march with them", Threat = -1, Lead = 1, Reply = "They follow you, grim and silent. They'll draw some of {agents} off you. Not all of them will come home." },
                    new TaleChoice { Label = "Forbid it. Keep them home and alive.", Tags = "lawful,mercy", Deed = "ordered the families of {place} to stay home and live", Lead = 1, Reply = "There's shouting, and someone throws a cup. But they stay. Mothers will thank you later, even if the sons never do." },
                    new TaleChoice { Label = "Promise them justice - and the head of their enemy.", Tags = "good", Deed = "swore to bring justice for the families of {place}", Check = Skill.Persuasion, Dc = 12, Lead = 2,
                        Reply = "Your words carry. They lower their tools and grip your hands one by one. You've made a promise now. Keep it.",
                        FailReply = "They don't believe you. Half of them go anyway, in the night.", FailTags = "" } } },
            new TaleDilemma { Id = "relicclaim",
                Ask = "\"When you find the piece of {mac} that's hidden here, {faction} want it - they say it's theirs by right. {other} want it destroyed. And I... I think it should stay with us, the people it belongs to. Promise me you'll do right by us.\"",
                Choices = new[] {
                    new TaleChoice { Label = "We'll bring it back to you.", Tags = "good,lawful", Deed = "promised {place} its relic back", Lead = 2, Reply = "\"Thank you.\" The {role} clasps your hand. You've made a promise. The piece is yours to find - and yours to keep the promise with." },
                    new TaleChoice { Label = "Whoever pays most gets it.", Tags = "greed", Deed = "put {place}'s relic up for auction", Coins = 20, Faction = 1, Lead = -2, Reply = "{faction} press a deposit on you that very hour. The {role} looks like you've slapped them." },
                    new TaleChoice { Label = "We'll decide when we have it.", Tags = "chaotic", Deed = "refused to promise {place} anything", Lead = -1, Reply = "\"Of course you will,\" the {role} says, tight-lipped. \"Adventurers always do.\"" } } }
        };
        /// <summary>
        /// Count reads All.Count on every call, so it follows whatever All currently holds. With
        /// the entries above it returns 8.
        /// </summary>
        public static int Count { get { return All.Count; } }
    }
}
