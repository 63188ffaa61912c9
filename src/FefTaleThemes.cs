/*
 * Builds a fixed catalogue of ten story themes once, in a static constructor, and exposes it as a
 * shared list plus a lookup by string id. Each theme is one object initializer that fills the same
 * set of slots: identity and mood, a colour, eight collectible pieces, lore tiers, hooks, clues,
 * taunts, reactions, omens, twists, parley lines, gossip, three endings and five mood words. Many
 * strings carry brace tokens such as {villain}, {vfirst}, {hub}, {building}, {landmark} and
 * {agents}, stored verbatim. Callers read the list directly or call Get with an id such as
 * "drowned"; the constructor finishes before either is reachable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Ten tale themes, each filled with its pools of text.</summary>
    public static class FefTaleThemes
    {
        /// <summary>
        /// Shared catalogue in insertion order, so index 0 is "drowned" and index 9 is "barrow".
        /// Being readonly, the reference can only be set inside the static constructor, but the
        /// List itself stays mutable: anything that adds, removes or reorders entries changes what
        /// every caller and Get see for the rest of the run. Because the constructor assigns it
        /// only after all ten themes are built, no caller ever observes a partly filled list
        /// through this field.
        /// </summary>
        public static readonly List<TaleTheme> All;

        /// <summary>
        /// Looks a theme up by its Id and returns the first match in list order, or the default
        /// value of TaleTheme when nothing matches (null if TaleTheme is a class). Callers must
        /// handle that miss case themselves; nothing here throws for an unknown id. The ten ids in
        /// the catalogue are all distinct, so first-match order only matters if duplicates are ever
        /// added.
        /// </summary>
        public static TaleTheme Get(string id)
        {
            // List.Find scans linearly and tests each entry with ==, which for strings is an
            // ordinal, case-sensitive comparison. Get("fey") returns the fifth entry, while
            // Get("Fey") or Get(" fey") find nothing and return the default. Passing null matches
            // nothing, since every shown Id is a non-null literal. With ten entries the scan costs
            // at most ten comparisons per call, so caching the result is not needed at this size.
            return All.Find(t => t.Id == id);
        }

        /// <summary>
        /// Type initializer that runs exactly once, before the first access to All or Get, and the
        /// runtime blocks other threads until it completes. If any initializer expression here
        /// throws, the type is left unusable and every later touch of All or Get throws
        /// TypeInitializationException rather than returning partial data. Every theme fills the
        /// same slot counts: Pieces 8, Motives 2, each Lore tier 2, Hooks 5, Clues 4, Taunts 3,
        /// OnMerciful 2, OnRuthless 2, Omens 4, Twists 2, ParleyOpen 2, ParleyBargain 2,
        /// ParleyRedeem 1, Gossip 2, Words 5.
        /// </summary>
        static FefTaleThemes()
        {
            // Themes are collected in a local list and published to All only at the end. Any code
            // that indexes these arrays by a fixed count (for example expecting eight Pieces or
            // four Clues) relies on the uniform sizes kept across all ten entries below, so a new
            // theme should match them. Adding a theme means appending another initializer before
            // the final assignment and giving it an Id unused by the others, because Get stops at
            // the first match.
            var all = new List<TaleTheme>();

            // Entry at index 0, id "drowned". Its Hooks carry both a {landmark} token (the third
            // hook) and the catalogue's {agents} token (the fifth hook), while every Clues line
            // uses {building}; Twists use {villain}, {vfirst} and {hub}. Glow is built with
            // Unity's three-argument Color constructor, which takes red, green and blue in the 0
            // to 1 range and sets alpha to 1, so (0.35, 0.8, 1) is an opaque light blue. Pieces
            // are eight distinct fragment names that share one object, the Tide-Locket named in
            // Mac.
            all.Add(new TaleTheme
            {
                Id = "drowned", Name = "The Drowned Crown", Mood = "mournful",
                Tagline = "A grieving lord calls the drowned back from the sea - and the sea wants payment.",
                Agents = "the Drowned", Mac = "the Tide-Locket",
                Glow = new Color(0.35f, 0.8f, 1f),
                Pieces = new[] { "the locket's silver chain", "the locket's cracked pearl", "the locket's clasp, shaped like a wave",
                    "the locket's tiny portrait", "the locket's salt-crusted hinge", "the locket's lid, engraved with a ship",
                    "a lock of hair once kept in the locket", "the locket's velvet case, sea-stained" },
                Motives = new[] { "{villain} lost a daughter to the waves and swore the sea would give her back, whatever it costs the living.",
                    "{villain} believes the drowned are only sleeping, and that enough lives poured into the water will wake them." },
                Lore1 = new[] { "Folk say {villain} hasn't been seen dry in a year. Always soaked to the bone, always smelling of kelp.",
                    "There's a song about a lord who walked into the sea and walked out again. Nobody sings the last verse." },
                Lore2 = new[] { "{villain}'s daughter drowned on the night of the great storm. The lord was on the ship too. Only one of them came home.",
                    "The Drowned answer to whoever holds the Tide-Locket. {villain} wears its empty frame around the neck." },
                Lore3 = new[] { "The daughter is not asleep. What {villain} keeps calling up out of the water only wears her face.",
                    "If the locket is made whole again, the sea will take its price - one life for every name carved in it." },
                Hooks = new[] { "Three nights running the tide came in wrong - right up to the doorsteps - and each time it went out it took someone with it. We found their boots lined up on the shore.",
                    "My brother went down to the water to check the nets. He came back. He looked like my brother. He doesn't breathe, and he won't stop smiling.",
                    "Something walks out of the {landmark} at low tide, dripping, and knocks on doors. Whoever answers is gone in the morning.",
                    "The wells have turned to salt water overnight. The old ones say that only happens when the sea is calling someone home.",
                    "{agents} came up the river in the fog. They didn't take gold. They took the children's names - wrote them on stones and threw them in the water." },
                Clues = new[] { "Follow the wet footprints. They always end at the {building}, and they always start again from there at dusk.",
                    "I saw them gather where the ground is lowest - by the {building}. Water pools there even in dry weather now.",
                    "They sing before they come. Low, under the wind. Listen by the {building} and you'll hear where they're waiting.",
                    "The fishermen won't go near the {building} any more. Their nets come up full of hair." },
                Taunts = new[] { "The tide always comes back. So will I.", "You can't fight the sea, little ones. You can only drown in it.", "Every one you cut down, I call back wetter." },
                OnMerciful = new[] { "{villain} sends word: 'You weep for strangers. Good. Then you understand me.'",
                    "A bottle washes up with a note: 'Your mercy is a kindness the sea will not return.'" },
                OnRuthless = new[] { "{villain} sends word: 'You fill the water with bodies faster than I do. Thank you.'",
                    "A bottle washes up with a note: 'Keep killing. Every death is another voice for my choir.'" },
                Omens = new[] { "The air tastes of salt, though the sea is far away.", "Somewhere close, water drips steadily onto stone.",
                    "Gulls circle overhead without a sound.", "Every puddle you pass reflects a face that isn't yours." },
                Twists = new[] { "The Drowned aren't serving {villain} - they're dragging the lord down, a little more each night. {vfirst} is the last one who still thinks this can end well.",
                    "The daughter's body was never lost at sea. Someone in {hub} buried her, and has kept quiet for a year." },
                ParleyOpen = new[] { "You came all this way to take her from me again?", "Stop there. One more step and you'll be standing in the sea." },
                ParleyBargain = new[] { "Leave the locket with me and walk away. The sea will forget your names.", "Give me the last piece and I'll let the water keep only one of you." },
                ParleyRedeem = new[] { "Her voice... that isn't her. It was never her, was it? Take the locket. Let her rest." },
                Gossip = new[] { "They say the drowned lord's daughter used to sing on the jetty.", "My gran won't eat fish any more. Says she can taste the voices." },
                EndMercy = "The Tide-Locket is closed at last, and {villain} lays it on the water with their own hands. The sea takes it gently. That spring, the fishermen say the waves sound like a lullaby.",
                EndRuthless = "{villain} sinks with the locket clutched to their chest, and the Drowned go with them. The coast is quiet - too quiet. Nobody fishes those waters now, and the children are told never to answer a knock at low tide.",
                EndBalanced = "The tide goes out and stays out a little longer than it should. The Drowned are gone. In {hub}, someone leaves a candle burning in the window every storm, just in case.",
                Words = new[] { "cold", "grey", "dripping", "silent", "salt-stained" }
            });

            // Entry at index 1, id "plague". Its Pieces name four numbered quires of the codex
            // alongside physical parts, and the order within the array is not numeric (the fourth
            // quire sits sixth), so position in Pieces does not imply story order. Twists mix
            // {villain}, {hub} and {vfirst} in different strings, so whatever fills tokens must
            // handle any of them appearing in either twist. Glow (0.6, 0.9, 0.35) is an opaque
            // yellow-green. EndMercy and EndBalanced both include {hub}, while EndRuthless has no
            // tokens beyond none at all.
            all.Add(new TaleTheme
            {
                Id = "plague", Name = "The Grey Rot", Mood = "grim",
                Tagline = "A plague that thinks spreads from village to village, and its keeper calls it a cure.",
                Agents = "the rot-priests", Mac = "the Physician's Codex",
                Glow = new Color(0.6f, 0.9f, 0.35f),
                Pieces = new[] { "the codex's first quire, on the signs of the Rot", "the codex's second quire, on what feeds it",
                    "the codex's third quire, on the cure", "the codex's iron clasp", "the codex's stained index",
                    "the codex's fourth quire, on the sickness's name", "the codex's leather spine", "a pressed flower kept between the codex's pages" },
                Motives = new[] { "{villain} was a healer who watched the old plagues take everyone, and decided a sickness that obeys is better than one that doesn't.",
                    "{villain} believes the Rot is a cleansing: whoever survives it will be stronger, and whoever dies was never going to last the winter." },
                Lore1 = new[] { "The Rot starts as grey under the fingernails. Then the coughing. Then the smile.",
                    "They say a healer in a beaked mask goes ahead of the sickness, marking doors with chalk." },
                Lore2 = new[] { "{villain} tended the sick of three villages and buried every one of them. Their own family last of all.",
                    "The rot-priests drink a tincture that keeps the Rot asleep in them. Without it they'd die in a day." },
                Lore3 = new[] { "The cure is real. {villain} wrote it down years ago - and tore the pages out when they found the Rot could be taught.",
                    "{villain} is sick too. The Rot is all that keeps them standing." },
                Hooks = new[] { "Half the village is coughing grey. The other half has locked their doors. We need someone who isn't afraid to walk into a sick house.",
                    "A stranger in a beaked mask passed through and drew chalk marks on four doors. Every family behind those doors is sick now.",
                    "Our healer went into the woods for herbs and came back with grey eyes. She keeps saying 'it's beautiful'.",
                    "The rot-priests offered us their medicine - for a price. Not coin. They want a name from every house.",
                    "The well water tastes of ash. The animals won't drink it. The children already did." },
                Clues = new[] { "The rot-priests leave chalk marks where they meet. The freshest are on the {building}.",
                    "I followed the cart that takes the bodies away. It doesn't go to the graveyard. It goes behind the {building}.",
                    "Smell it? Sweet, like rotten apples. It's strongest near the {building}.",
                    "They burn something at night that makes green smoke. Look for it over the {building}." },
                Taunts = new[] { "I am not killing them. I am choosing who lives.", "Every cough you hear is my voice.", "You'll beg for my medicine before the end." },
                OnMerciful = new[] { "{villain} writes: 'You nurse the weak. They will only die later, and slower.'",
                    "A chalk mark appears on your door overnight, and under it: 'Kindness is a symptom.'" },
                OnRuthless = new[] { "{villain} writes: 'You cull the herd like a physician. We are not so different.'",
                    "A chalk mark appears on your door overnight, and under it: 'Welcome to the work.'" },
                Omens = new[] { "A thin grey dust lies on every windowsill.", "Somebody, somewhere, is coughing and can't stop.",
                    "The flowers here have gone the colour of old bone.", "Chalk marks on the doors, half rubbed out." },
                Twists = new[] { "{villain} isn't spreading the Rot to kill - they're hunting the one person immune to it, and they've already found out who: someone in {hub}.",
                    "The rot-priests have started to turn on {vfirst}. The Rot is learning faster than its master." },
                ParleyOpen = new[] { "Careful. Don't breathe too deep.", "So you're the ones who keep burning my gardens." },
                ParleyBargain = new[] { "Give me the codex and I'll give you the cure - for your friends. Only your friends.", "Walk away, and the Rot will pass over every town you love." },
                ParleyRedeem = new[] { "You found the cure. All this time it was in my own hand. ...Burn the rest. Burn me with it if you must." },
                Gossip = new[] { "Don't shake hands with anyone who smells of apples.", "The beaked healer was kind once. Set my leg when I was a boy." },
                EndMercy = "With the codex whole, the cure goes from village to village faster than the Rot ever did. {villain} carries the first flask to {hub} with their own shaking hands, and is the last patient to be healed.",
                EndRuthless = "The gardens are burned, the rot-priests are dead and {villain} with them. The Rot dies out in a long, hard winter. The survivors are strong. There are not many of them.",
                EndBalanced = "The Rot loses its master and becomes just a sickness again - cruel, but ordinary. Healers learn to fight it. In {hub} they still draw a chalk circle on the door of anyone who coughs, and pray.",
                Words = new[] { "sickly", "grey", "sweet-smelling", "feverish", "hushed" }
            });

            // Entry at index 2, id "usurper". Unlike most themes, {villain} appears inside Hooks
            // here (second and third hooks) and inside Gossip (first line), so token replacement
            // cannot be limited to lore and parley text. Lore2 and Lore3 also use {vfirst}. The
            // Taunts, ParleyOpen and ParleyBargain strings contain no tokens and read as direct
            // speech. Glow (1, 0.75, 0.35) gives an opaque amber. Words holds five short
            // adjectives, one of them hyphenated ("iron-grey" and "tight-lipped"), so they should
            // not be split on hyphens.
            all.Add(new TaleTheme
            {
                Id = "usurper", Name = "The Iron Claim", Mood = "tense",
                Tagline = "A warlord with a forged claim takes the land town by town, and half of them cheer.",
                Agents = "the sworn blades", Mac = "the Jarl's Seal",
                Glow = new Color(1f, 0.75f, 0.35f),
                Pieces = new[] { "the seal's bronze ring", "the seal's carved stone face", "the seal's iron handle",
                    "the deed the seal was pressed into", "the seal's wax pouch", "the seal's silver inlay",
                    "the seal's leather strap", "the ledger the seal once sealed" },
                Motives = new[] { "{villain} says the old jarl's line is rotten and the land needs an iron hand. Plenty of hungry people agree.",
                    "{villain} was born the jarl's unacknowledged child and means to take by force what blood never gave." },
                Lore1 = new[] { "{villain} pays soldiers in silver and bread. That's more than the old jarl ever did.",
                    "Every town that opens its gates to {villain} gets a banner and a garrison. The ones that don't get a fire." },
                Lore2 = new[] { "The claim rests on the Jarl's Seal. Whoever holds it can sign the land over - or prove the claim false.",
                    "{villain}'s mother was a servant in the jarl's hall. She vanished the year {vfirst} was born." },
                Lore3 = new[] { "The claim is true. {villain} really is the jarl's blood. The old jarl knew, and had the mother killed for it.",
                    "The sworn blades are loyal to coin, not to {vfirst}. Cut the silver and the army melts." },
                Hooks = new[] { "The sworn blades rode in yesterday and named a new reeve. Our old one is in the stocks. Some here are glad.",
                    "They want us to swear to {villain} by the next moon. Swear, or they burn the barns. I've got children.",
                    "Someone in this town is sending our grain to {villain}'s army. We go hungry so they can march.",
                    "The jarl's tax collector came, then {villain}'s. We can't pay both. Whoever we don't pay will be back with swords.",
                    "A messenger with the old jarl's seal rode through and was cut down on the road. Whatever he carried, the sworn blades took it." },
                Clues = new[] { "The sworn blades drill at dawn behind the {building}. Count the helmets, you'll see how many they really are.",
                    "Their captain drinks alone at the {building} every evening. Loose tongue after the third cup.",
                    "The grain carts leave from the {building} at night. Follow them and you'll find their camp.",
                    "They hang their banners on the {building}. That's where they keep their orders, too." },
                Taunts = new[] { "I'm giving them bread. What are you giving them?", "History is written in iron. Yours will be a short page.", "Kneel now and keep your heads." },
                OnMerciful = new[] { "{villain} sends a herald: 'You spare my men. They talk about you at the fires. Careful - I may have to recruit you.'",
                    "A sealed letter: 'Soft hands never held a throne.'" },
                OnRuthless = new[] { "{villain} sends a herald: 'You kill like a conqueror. Name your price, and ride with me.'",
                    "A sealed letter: 'The people fear you more than me now. Delicious.'" },
                Omens = new[] { "Fresh banners flap over the doors - new colours.", "Far off, a war horn sounds once and stops.",
                    "Boot prints in neat rows across the mud.", "Nobody here meets a stranger's eyes." },
                Twists = new[] { "The old jarl's line is far worse than {villain}: the true heir in {hub} has been selling the villages to raiders for years.",
                    "{villain}'s claim is true - and the seal can prove it. Whatever you do with the seal decides who rules." },
                ParleyOpen = new[] { "Here they are, the heroes of the hedgerows.", "Put the steel away. Let's talk like people who might rule something one day." },
                ParleyBargain = new[] { "Give me the seal, and every town you've saved keeps its freedom. My word on it.", "Kneel and take a hall of your own. I need captains, not corpses." },
                ParleyRedeem = new[] { "You'd stand with me... as a witness, not a sword? Then let the land choose. Not the seal, not the steel." },
                Gossip = new[] { "The bread from {villain}'s carts is good bread. That's the problem.", "My son joined the sworn blades. He sends silver home." },
                EndMercy = "The seal is broken over the hall fire and {villain} kneels - not to a jarl, but to a moot of every village. The land chooses its own voice for the first time in a hundred years. It argues a great deal. It is free.",
                EndRuthless = "{villain} falls with the claim, and the sworn blades scatter into bandit bands. The old jarl's line takes the high seat again and remembers who helped. The taxes go up.",
                EndBalanced = "The claim is settled with the seal and a great many signatures nobody quite reads. {villain}'s banners come down. In {hub} the bread is a little thinner this winter, and nobody can say whose fault that is.",
                Words = new[] { "watchful", "iron-grey", "uneasy", "tight-lipped", "muddy" }
            });

            // Entry at index 3, id "hunger". One Twists string refers to "the hub's shrine" in
            // plain words rather than the {hub} token, so it reads the same regardless of which
            // hub is chosen. Hooks use no tokens at all, whereas every Clues line still carries
            // {building}. The ParleyRedeem array has a single line, as in every theme, so any
            // random pick from it always returns that one string. Glow (1, 0.55, 0.2) is an opaque
            // orange.
            all.Add(new TaleTheme
            {
                Id = "hunger", Name = "The Hungering Dark", Mood = "eerie",
                Tagline = "A cult feeds an old god that lives in the dark between the stars, and the lights are going out.",
                Agents = "the Hollow-Eyed", Mac = "the Lantern of Nine Wicks",
                Glow = new Color(1f, 0.55f, 0.2f),
                Pieces = new[] { "the lantern's cracked glass", "the lantern's ninth wick, still smouldering", "the lantern's iron cage",
                    "the lantern's horn handle", "the lantern's oil of whale-fat and myrrh", "the lantern's brass chimney",
                    "the lantern's tinder-box", "the lantern's chain, cold to the touch" },
                Motives = new[] { "{villain} heard something answer in the dark and has been feeding it ever since, light by light, life by life.",
                    "{villain} believes the Hunger will eat the world eventually, and means to be the last thing it swallows - fed and loved." },
                Lore1 = new[] { "Candles won't stay lit near {villain}'s people. They gutter and go out like something's breathing on them.",
                    "The Hollow-Eyed don't blink. Ever. Watch their eyes when they talk to you." },
                Lore2 = new[] { "The Lantern of Nine Wicks was lit to keep the Hunger out. Eight wicks are dark now.",
                    "{villain} was the lamplighter of a temple that kept a light burning for nine hundred years. One night they let it go out on purpose." },
                Lore3 = new[] { "The Hunger doesn't want the world. It wants the light. When the last lantern goes dark it will come through to fetch it.",
                    "{villain} doesn't serve the Hunger. They're bait. It's eating them from the inside, slowly, and they are grateful." },
                Hooks = new[] { "Every night the dark comes closer to the houses. The lanterns don't reach as far. Last night old Ivar stepped out to piss and the dark just... had him.",
                    "The stars are going out. One a night. My grandmother counted them for sixty years and she says there's eleven missing.",
                    "Someone's been stealing every candle and torch in the village. We sit in the dark now. And in the dark, you hear them whispering.",
                    "My daughter has stopped blinking. She sits by the window all night, smiling at nothing.",
                    "The Hollow-Eyed came and asked to buy our hearth-fires. Our hearth-fires. We said no. This morning every hearth was cold." },
                Clues = new[] { "Look for where it's darkest. Not shadow - dark. It pools around the {building} like water.",
                    "They carry stolen lights to the {building}, and the lights don't come out again.",
                    "If you stand by the {building} at night, your torch burns blue. I won't go near it.",
                    "They chant by the {building} after midnight. Nine words, over and over. One of them is a name." },
                Taunts = new[] { "Put out your torches. It's kinder that way.", "The dark is patient. I have learned to be patient too.", "It knows your names now. I told it." },
                OnMerciful = new[] { "{villain} leaves a blown-out candle on your path. Scratched into the wax: 'Your little lights only make you easier to find.'",
                    "A whisper on the wind: 'Mercy is a kind of light. It will be hungry for you.'" },
                OnRuthless = new[] { "{villain} leaves a blown-out candle on your path. Scratched into the wax: 'You make such lovely darkness.'",
                    "A whisper on the wind: 'Keep going. Every life you snuff out, it tastes.'" },
                Omens = new[] { "The torchlight doesn't reach as far as it should.", "There's a star missing from the sky, and you can't remember which.",
                    "The shadows here lean the wrong way.", "Silence, as if the world is holding its breath." },
                Twists = new[] { "The Lantern was never made to keep the Hunger out - it was made to call it, and the keeper of the hub's shrine has the last true wick.",
                    "{villain} wants to be stopped. Every clue you've found, they left for you." },
                ParleyOpen = new[] { "Shh. It's listening.", "You brought a light here? Oh, how it will love you." },
                ParleyBargain = new[] { "Give me the lantern and I'll make sure it eats you last.", "Snuff your torches and kneel. The dark is warm, once you stop fighting." },
                ParleyRedeem = new[] { "Light it. Light the ninth wick. I've been so cold... I want to see the stars one more time." },
                Gossip = new[] { "Keep your candle lit tonight, stranger.", "The old temple used to glow on the hill. You could see it from three valleys." },
                EndMercy = "All nine wicks burn again, and {villain} watches them with tears running down a face that remembers how to blink. The stars come back one by one over the winter. Someone starts counting them again.",
                EndRuthless = "The Hollow-Eyed burn, {villain} burns, and the lantern is lit with their pyre. The dark draws back - but on cold nights the fires flicker in {hub}, as if something remembers.",
                EndBalanced = "The lantern is lit, the cult is broken, and the Hunger turns its face away to look for easier light. Every house in {hub} keeps a candle burning now, all night, every night.",
                Words = new[] { "dim", "whispering", "unblinking", "hollow", "starless" }
            });

            // Entry at index 4, id "fey"; Mood here is a two-phrase value, "whimsical and wicked",
            // so code must not assume Mood is one word. The fourth hook uses {landmark}, making
            // this one of two themes whose Hooks depend on that token. Twists and EndBalanced rely
            // on {hub}, and Lore1 and Lore2 rely on {villain}. Glow (0.85, 0.45, 1) is an opaque
            // violet. Pieces list six contract parts plus two objects used to sign and bind it,
            // still eight entries in total.
            all.Add(new TaleTheme
            {
                Id = "fey", Name = "The Thorned Bargain", Mood = "whimsical and wicked",
                Tagline = "A fey lord has come to collect on a hundred old bargains, and the price is never what you think.",
                Agents = "the changelings", Mac = "the Unwritten Contract",
                Glow = new Color(0.85f, 0.45f, 1f),
                Pieces = new[] { "a page of the contract signed in blood", "a page of the contract signed in tears",
                    "a page of the contract signed in laughter", "the contract's thorn-stitched binding",
                    "the contract's ribbon of spider silk", "a page of the contract signed in ash",
                    "the contract's wax seal of a grinning face", "the quill the contract was signed with" },
                Motives = new[] { "{villain} has come to collect on bargains made by the grandparents of everyone here - and fey debts grow interest.",
                    "{villain} is bored, and nothing amuses a fey lord like mortals tearing each other apart over the fine print." },
                Lore1 = new[] { "Never thank one of {villain}'s folk. It counts as owing them.", "The changelings look like people you know. Look at their shadows - they never quite match." },
                Lore2 = new[] { "Every family in the region signed the Unwritten Contract a hundred years ago, for a hundred good harvests. The harvests were very good.",
                    "{villain} can't lie. But they can let you lie to yourself, and they love to watch." },
                Lore3 = new[] { "The price of the bargain was 'the thing you'll love most'. The fey lord is collecting the children born this year.",
                    "{villain} is bound by the contract too. Tear it up and they lose their hold - on the land, and on themselves." },
                Hooks = new[] { "My wife came back from the berry field and she's perfect. Too perfect. She laughs at everything and never eats.",
                    "The crops grew in a single night. Every one of them is shaped like a little hand. Nobody will harvest them.",
                    "There's a ring of mushrooms around the village now. Anyone who steps over it forgets their own name for a day.",
                    "The fiddler from the {landmark} played all night, and the dancers couldn't stop. Two of them are still dancing. It's been four days.",
                    "A tall stranger in a coat of leaves came to the elder and showed her a contract. Her grandmother's signature is on it. In blood." },
                Clues = new[] { "Follow the music only you can hear. It always leads past the {building}.",
                    "The changelings meet where the flowers grow out of season - by the {building}.",
                    "Leave milk by the {building} and watch who drinks it. Then you'll see who's real.",
                    "Every clock in town stops when you walk near the {building}. Time's thin there." },
                Taunts = new[] { "Read the fine print, darlings.", "You're welcome to try. Do you know what it costs?", "Oh, I like you. That's very bad for you." },
                OnMerciful = new[] { "{villain} sends a bouquet that sings: 'How generous. Generosity is a debt someone else will pay.'",
                    "A ribbon tied to your boot: 'Kind mortals make the sweetest bargains.'" },
                OnRuthless = new[] { "{villain} sends a bouquet that sings: 'Such cruelty! You'd make a marvellous fey.'",
                    "A ribbon tied to your boot: 'Careful. Hearts that cold are worth so much at market.'" },
                Omens = new[] { "You smell honey and crushed clover, though nothing is in bloom.", "Somewhere, a fiddle is playing a tune you almost recognise.",
                    "The light has a faint golden shimmer, like late afternoon that won't end.", "A hare sits up and watches you with knowing eyes." },
                Twists = new[] { "The bargain was never with the villagers. It was with the founder of {hub}, who traded every future generation for one perfect life - and is still alive.",
                    "{villain} is trying to break the contract too - a fey lord bound by it for a hundred years, desperate to be free." },
                ParleyOpen = new[] { "Visitors! Sit, eat. No, don't eat. Ha!", "Mind the circle, mortal. Unless you'd like to stay forever." },
                ParleyBargain = new[] { "Give me the contract and I'll give you one wish each. Words chosen carefully, of course.", "A trade: your shadow for the children. You'll hardly miss it." },
                ParleyRedeem = new[] { "You'd tear it? Truly? Then we're both free... Oh, how wonderful. How terrible. Do it." },
                Gossip = new[] { "Never say thank you to a stranger in green.", "My granny signed something once. She never would say what." },
                EndMercy = "The Unwritten Contract tears with a sound like a sigh, and {villain} laughs - really laughs - for the first time in a century, and is gone like dandelion seed. The children wake up in their own beds. The harvests are only ordinary now. Everyone is glad.",
                EndRuthless = "{villain} is cut down in the ring of thorns and dies like spring frost. The contract burns. The land is free, and bitter: nothing grows in that field again, and the fey never return - not for good or ill.",
                EndBalanced = "A new bargain is struck, with better terms and very careful wording. {villain} withdraws to the green hills, sulking. In {hub} they leave milk out on solstice night. Just in case.",
                Words = new[] { "gilded", "too-sweet", "dreamlike", "laughing", "tangled" }
            });

            // Entry at index 5, id "dragon". Twists use {villain}, {vfirst} and {hub} across its
            // two strings, and EndBalanced and EndRuthless show that endings can name the villain,
            // the hub, or both. Lore1's second line and Lore3 both start with or include
            // {villain}, so the token may sit at the very start of a sentence; any capitalisation
            // of the replacement is the filling code's concern, not this data's. Glow (1, 0.4,
            // 0.15) is an opaque red-orange, distinct from the amber of the usurper theme.
            all.Add(new TaleTheme
            {
                Id = "dragon", Name = "The Ember Tithe", Mood = "epic",
                Tagline = "A dragon's tithe-takers demand gold, grain and blood - and the mountain is waking.",
                Agents = "the tithe-takers", Mac = "the Wyrmscale Charter",
                Glow = new Color(1f, 0.4f, 0.15f),
                Pieces = new[] { "a scale the size of a shield, still warm", "the charter's brass tube", "the charter scroll, scorched at the edges",
                    "the dragon's broken claw-tip", "a tooth from the wyrm's first moult", "the charter's ribbon of dragon-red silk",
                    "a flake of the wyrm's horn", "the charter's seal of the old dragon-kings" },
                Motives = new[] { "{villain} speaks for the dragon under the mountain and grows rich on the tithe - and greedier every season.",
                    "{villain} means to wake the wyrm fully and ride it, and the tithe is the feast to rouse it." },
                Lore1 = new[] { "The tithe used to be a cow a year. Now it's every cow, every year, and a daughter.",
                    "{villain} wears armour of red scales and never takes it off. Some say it grew on them." },
                Lore2 = new[] { "The Wyrmscale Charter was a peace: the dragon sleeps, and the valley feeds it once a year. {villain} rewrote the terms.",
                    "The dragon hasn't eaten a single tithe in ten years. Then where is it all going?" },
                Lore3 = new[] { "The dragon is dying, and {villain} has been keeping it alive with the tithe - and drinking its blood to become something like it.",
                    "Return the charter to the mountain and the old terms hold. The wyrm keeps its word, even when people don't." },
                Hooks = new[] { "The tithe-takers came early this year and took double. When the reeve complained they burned his house with him in it.",
                    "There's smoke coming out of the mountain again. The last time that happened my great-grandfather's village was ash.",
                    "They want gold now, not grain. Gold! We're farmers. Where would we get gold?",
                    "A scale fell out of the sky and smashed through the roof of the hall. It's still warm. It's been warm for a week.",
                    "My sister was chosen for the tithe. They say she'll be a 'bride of the mountain'. I don't believe they've ever fed anyone to a dragon. I think it's worse." },
                Clues = new[] { "The tithe wagons always stop at the {building} before they go up the mountain road.",
                    "Feel the ground near the {building}. It's warm. Something's been burning there.",
                    "They keep the tithe ledger in the {building}. Every name, every coin.",
                    "Their scouts watch the road from the roof of the {building}. Go round the back." },
                Taunts = new[] { "The mountain is hungry. So am I.", "Every hero in that valley's history is in my hoard now - as ash.", "Pay the tithe. Or be the tithe." },
                OnMerciful = new[] { "{villain} sends a charred scroll: 'Mercy is a coin that buys nothing from dragons.'",
                    "A ring of scorched earth appears around your camp. In the middle: a single gold coin. A tithe, paid to you, mockingly." },
                OnRuthless = new[] { "{villain} sends a charred scroll: 'You burn like a wyrm. Come to the mountain and I'll give you a hoard of your own.'",
                    "A ring of scorched earth appears around your camp. Words burned into the grass: 'Kin.'" },
                Omens = new[] { "The air shimmers with heat, though the sky is grey.", "Far away, something vast breathes out, and the ground hums.",
                    "Ash falls like snow, very lightly.", "Every dog in the place is facing the mountain." },
                Twists = new[] { "The dragon never asked for the tithe. {villain} invented it. The wyrm has been asleep - and the tithe is feeding {vfirst} instead.",
                    "The charter's original terms were signed by the founder of {hub}, and they say the valley owes the dragon far more than anyone remembers." },
                ParleyOpen = new[] { "Kneel in the ash, small things.", "You walked into a dragon's house. Bold. Brief." },
                ParleyBargain = new[] { "Give me the charter and I'll let the valley keep its daughters. Not its gold.", "Join me. When the wyrm wakes, it needs riders." },
                ParleyRedeem = new[] { "The mountain... it's speaking to me. It's tired. It wants the old peace. Take the charter up. I'll show you the way." },
                Gossip = new[] { "Don't sit on the stones in the square. They're warm, and they shouldn't be.", "The old songs say the wyrm kept its word longer than any jarl." },
                EndMercy = "The charter is carried back up the mountain and laid before an ancient eye that opens, considers, and closes again. The old peace holds. {villain} lives out their days at the foot of the mountain as its keeper, humbled. The tithe is a cow a year.",
                EndRuthless = "{villain} falls in a storm of fire and scale, and the wyrm wakes screaming. It flies once over the valley - and then, strangely, away north, and is never seen again. The tithe is ended. So are three villages.",
                EndBalanced = "The tithe-takers are gone and the mountain sleeps, uneasily. The charter sits in a box in {hub}, and every spring someone climbs the mountain road with a cow, because nobody wants to be the one who stops.",
                Words = new[] { "smouldering", "ashen", "golden", "rumbling", "scorched" }
            });

            // Entry at index 6, id "feud". This theme uses {hub} in more pools than any other:
            // Tagline text aside, it appears in Motives, Lore2, Lore3, Hooks, Taunts, Twists,
            // ParleyOpen, ParleyBargain and all three endings. The first Motives line also uses
            // {vfirst} after {villain} in one sentence. Glow (0.95, 0.25, 0.25) is an opaque red.
            // Pieces include both halves of the ring as separate entries, so collection code
            // treats them as two of the eight fragments.
            all.Add(new TaleTheme
            {
                Id = "feud", Name = "The Blood Oath", Mood = "bitter",
                Tagline = "An old wrong done in the hub tavern comes back for vengeance - and both sides have blood on their hands.",
                Agents = "the oathsworn", Mac = "the Broken Oath-Ring",
                Glow = new Color(0.95f, 0.25f, 0.25f),
                Pieces = new[] { "the first half of the oath-ring", "the second half of the oath-ring", "the ring's runed inlay",
                    "the oath written on vellum", "the knife that cut the oath", "the oath-ring's silver chain",
                    "the cup the oath was drunk from", "the oath-stone's carved shard" },
                Motives = new[] { "{villain}'s family was murdered at a wedding feast in {hub} thirty years ago. The killers' grandchildren live there still, and {vfirst} has sworn an oath to end every line.",
                    "{villain} swore a blood oath over the bodies of their kin and cannot stop - the oath won't let them." },
                Lore1 = new[] { "{villain} leaves a cut ring on the bodies. Half a ring. Always half.",
                    "The oathsworn don't take loot. They only take names." },
                Lore2 = new[] { "Thirty years ago there was a wedding in {hub}. It ended with every guest of one family dead. Nobody talks about it.",
                    "A blood oath can only be ended by the one who swore it - or by the ring made whole again." },
                Lore3 = new[] { "The wedding was a massacre planned by the people who now run {hub}. {villain} is not wrong. Only cruel.",
                    "{villain} is the last of a family that started the feud first. The first blood spilled was theirs to answer for, too." },
                Hooks = new[] { "They hanged our miller from his own sails and left half a ring in his mouth. He was a good man. Wasn't he?",
                    "The oathsworn came asking about families from {hub}. Who married who, forty years back. They had a list.",
                    "My father's been drinking himself sick since the killings started. He keeps saying 'it was always going to come back'.",
                    "Someone burned the old wedding hall. People cheered. Then they found the bodies inside.",
                    "A woman in black came and read names off a scroll in the square. Three of the names were ours. She said: 'By the new moon.'" },
                Clues = new[] { "The oathsworn tie red thread on the doors they mean to visit. There's red thread on the {building}.",
                    "One of them was wounded. They're hiding in the {building}, I'd bet my boots.",
                    "They meet where they can see the road - the {building}. They pray there, I think. Or swear.",
                    "Ask about the old wedding at the {building}. Someone there flinches every time." },
                Taunts = new[] { "I'm only finishing what your friends started.", "Thirty years I waited. I can wait for you too.", "Ask {hub} what it did. Then tell me who the villain is." },
                OnMerciful = new[] { "{villain} sends word: 'You spare the guilty and the innocent alike. Thirty years ago, nobody spared mine.'",
                    "Half a ring, left on your bedroll: 'Mercy. I had forgotten the word.'" },
                OnRuthless = new[] { "{villain} sends word: 'You kill like the men who killed my family. Are you proud?'",
                    "Half a ring, left on your bedroll: 'We are the same blade now.'" },
                Omens = new[] { "Red thread is tied to a door handle nearby.", "People stop talking when you mention family names.",
                    "A crow drops something at your feet: half of a brass ring.", "Somebody has scratched a list of names into a doorframe." },
                Twists = new[] { "The person who hired you in {hub} planned the wedding massacre. You have been helping the murderer clean up the last witnesses.",
                    "One of the people {villain} is hunting is the true reason for the feud - and they're living under a false name in a place you've already visited." },
                ParleyOpen = new[] { "So {hub} sent its dogs.", "Do you even know whose side you're on?" },
                ParleyBargain = new[] { "Give me the names. Just three more. Then the oath is done and I'll lay down my blade.", "Walk away and tell {hub} the truth. Or don't. They'll learn it from me." },
                ParleyRedeem = new[] { "The ring... whole. My father's voice. He never wanted this. ...Let it end. Let it end with me alive to remember them." },
                Gossip = new[] { "Don't speak of weddings here.", "My grandmother wore black her whole life. She never said for who." },
                EndMercy = "The oath-ring is made whole and laid on the old graves, and {villain} kneels beside the grandchildren of their enemies to bury the past together. The truth is carved on a stone in {hub} for everyone to read. It is not a comfortable stone. It stands for a long time.",
                EndRuthless = "{villain} dies with the oath still burning. Their last words are a name nobody recognises. The feud is over, because there is nobody left on one side to carry it on - and {hub} goes quiet whenever strangers ask why.",
                EndBalanced = "The killing stops. The truth comes out in pieces, half believed. {villain} vanishes into the north with the broken ring. In {hub} they don't hold weddings in the old hall any more.",
                Words = new[] { "bitter", "watchful", "blood-red", "grudging", "haunted" }
            });

            // Entry at index 7, id "witch". Its Twists contain no tokens, unlike most themes, and
            // one Hooks line uses upper-case "IS" as emphasis inside the text, which any
            // case-changing formatting would flatten. Pieces name letters of a scroll by position
            // (first, second, last, middle) but are not stored in that order. EndMercy uses
            // {vfirst} as a sentence subject after {villain} earlier. Glow (1, 0.85, 0.3) is an
            // opaque gold. Words include "pitch-black", hyphenated like several others.
            all.Add(new TaleTheme
            {
                Id = "witch", Name = "The Witch-Hunt", Mood = "paranoid",
                Tagline = "A witch-finder burns the innocent in a frenzy of fear - but a real witch is using the fire.",
                Agents = "the pyre-wardens", Mac = "the True-Name Scroll",
                Glow = new Color(1f, 0.85f, 0.3f),
                Pieces = new[] { "a scrap of the scroll with the first letter of a name", "a scrap of the scroll with the second letter",
                    "a scrap of the scroll with the last letter", "the scroll's charred wooden roller",
                    "the witch's mark, burned into leather", "a scrap of the scroll with the middle letters",
                    "the scroll's ribbon of black thread", "the witch's candle stub that lit the scroll" },
                Motives = new[] { "{villain} truly believes every fire saves a soul - and every fire makes the crowd love them more.",
                    "{villain} is hunting the one witch who could expose their own dark pact, and burning everyone else to hide the search." },
                Lore1 = new[] { "{villain} carries a silver pin. They prick the accused, and if it bleeds black, it's the fire.",
                    "The pyre-wardens wear white. They say it's so the soot shows." },
                Lore2 = new[] { "Every person {villain} has burned was a healer, a midwife or a herb-woman. Not one was ever caught casting a spell.",
                    "There really is a witch. Someone has been whispering in {villain}'s ear for years." },
                Lore3 = new[] { "{villain} made the pact themselves, as a child, to save their mother. The witch they hunt is the one who holds their true name.",
                    "The silver pin is cursed. It always bleeds black." },
                Hooks = new[] { "They took our midwife away last night. She delivered half the village. They say she's a witch. She's seventy and can barely see.",
                    "Everyone's accusing everyone. I saw a man point at his own brother over a quarrel about a cow. The pyre-wardens took the brother.",
                    "The witch-finder is coming here next. The pyre's already built. We need to find the real witch before they pick someone.",
                    "My daughter talks to birds. Just talks to them, like any child. Now she's hiding in the root cellar and I don't know what to do.",
                    "Strange things are happening: milk souring, a cow born with two heads, a black dog at every crossroads. There IS a witch. But it isn't who they think." },
                Clues = new[] { "Look for where the birds won't land. They avoid the {building}.",
                    "The pyre-wardens keep their prisoners in the {building} until the burning.",
                    "Someone leaves little bundles of twigs and hair by the {building}. That's real witchery, that is.",
                    "The witch-finder's informer meets them at the {building}. I've seen the cloaks." },
                Taunts = new[] { "Only the guilty fear the fire.", "I've seen what hides in women's gardens. You haven't.", "Defend them, then. The fire is big enough for you too." },
                OnMerciful = new[] { "{villain} preaches in the square: 'These strangers shelter witches! Ask what they ask in return!'",
                    "A white feather left on your path, singed at the tip: 'Soft hearts hide black blood.'" },
                OnRuthless = new[] { "{villain} preaches in the square: 'Even the strangers cleanse the land. Follow their example!'",
                    "A white feather left on your path, singed at the tip: 'Welcome to the righteous.'" },
                Omens = new[] { "Smoke hangs low over the rooftops, smelling of pitch.", "A child points at you and runs.",
                    "Someone has hung a wreath of iron nails over a door.", "A black dog sits at the crossroads, watching." },
                Twists = new[] { "The real witch has been beside you all along: one of the friendly faces in a place you've already visited, steering the fire away from themselves.",
                    "{villain} is possessed. The witch rides them like a horse, and the burnings feed her." },
                ParleyOpen = new[] { "Are you here to confess?", "Stop. Let me look at your hands." },
                ParleyBargain = new[] { "Bring me the scroll and I'll spare every village you name. Every one.", "Stand with me and the burnings end tomorrow. I only need one last fire." },
                ParleyRedeem = new[] { "My name... you know my name. Then I'm free of her. Gods, what have I done? Put out the fires. Put them all out." },
                Gossip = new[] { "Don't hum in the street. People talk.", "The witch-finder blessed my baby once. I'm afraid to tell anyone." },
                EndMercy = "With the true name spoken, the witch's hold breaks and {villain} falls to their knees in the ashes of the last pyre, sobbing. The prisoners walk free. {vfirst} spends the rest of their life rebuilding the houses they burned, one by one.",
                EndRuthless = "{villain} burns on their own pyre, and the witch burns with them - though nobody is sure who lit which. The fires end. So does trust. In {hub} neighbours still look at each other a little too long.",
                EndBalanced = "The pyre-wardens disband. The witch flees, wounded, into the bog. {villain} is tried by the moot and exiled. In {hub} the midwife is back at work, and she does not forgive anyone.",
                Words = new[] { "smoky", "fearful", "whispering", "accusing", "pitch-black" }
            });

            // Entry at index 8, id "frost". Lore2's second line and Twists' first line both use
            // {hub}, as do EndMercy and EndBalanced, while the first two Motives use only
            // {villain}. Pieces describe three numbered Sunstone shards placed first, second and
            // sixth, plus five other parts, totalling eight. Glow (1, 0.9, 0.5) is an opaque pale
            // yellow, close to the witch theme's gold, so the colour alone may not tell these two
            // themes apart on screen.
            all.Add(new TaleTheme
            {
                Id = "frost", Name = "The Long Winter", Mood = "desolate",
                Tagline = "Spring hasn't come, and a frost-witch is making the winter last forever.",
                Agents = "the rime-wights", Mac = "the Sunstone",
                Glow = new Color(1f, 0.9f, 0.5f),
                Pieces = new[] { "a shard of the Sunstone, warm as a hearth", "a second Sunstone shard, glowing faintly",
                    "the Sunstone's golden setting", "the Sunstone's heart-crystal", "a rune-chain made to hold the Sunstone",
                    "a third Sunstone shard, too hot to hold bare-handed", "the Sunstone's velvet wrapping",
                    "the priest's tongs that once carried the Sunstone" },
                Motives = new[] { "{villain} was left to freeze on a mountain as a child, and now gives the whole land the same gift.",
                    "{villain} thinks winter is the only honest season: no growth, no rot, no change - everything still and perfect forever." },
                Lore1 = new[] { "It's been winter for two hundred days. The old folk say it's the longest since the Fimbul-tales.",
                    "The rime-wights walk in a blizzard of their own. Fire hurts them. So does laughter, strangely." },
                Lore2 = new[] { "The Sunstone used to sit in the temple and bring spring every year. Someone broke it into pieces and scattered them.",
                    "{villain} was born in {hub}. The village left them on the mountain in a famine winter. They lived." },
                Lore3 = new[] { "{villain} feels nothing. The cold took their heart years ago. The Sunstone could give it back - and it would hurt like being born.",
                    "If the winter lasts one more month, the seed grain will be eaten. There will be no spring, ever, because there will be nothing to plant." },
                Hooks = new[] { "It's supposed to be planting season. Look outside. The ground's iron. We're eating the seed grain.",
                    "My husband went to cut wood and came back frozen solid - standing up, still holding the axe. Right outside our door.",
                    "There are shapes in the blizzard at night. Tall. They tap on the shutters with fingers like icicles.",
                    "The river froze so hard the fish are standing in it like stones. The mill doesn't turn. Nothing turns.",
                    "A woman made of frost walked through the village at dawn and every fire went out as she passed." },
                Clues = new[] { "The frost grows in patterns - like writing - all pointing at the {building}.",
                    "It's coldest by the {building}. Stand there and your breath freezes before it leaves your mouth.",
                    "The rime-wights shelter in the {building} by day. You can see their footprints - they don't melt.",
                    "Someone's been taking firewood from every house and stacking it by the {building}, unburned. Waiting for something." },
                Taunts = new[] { "Hush. Winter is quiet. Be quiet with it.", "Your warmth is an insult to me.", "Everything you love will be perfect forever. Frozen." },
                OnMerciful = new[] { "{villain} sends a snowflake that doesn't melt: 'You warm them with kindness. It goes out, in the end.'",
                    "Frost writes on your shield overnight: 'The kind ones freeze first.'" },
                OnRuthless = new[] { "{villain} sends a snowflake that doesn't melt: 'You're cold inside. I can feel it. Come home.'",
                    "Frost writes on your shield overnight: 'Winter-kin.'" },
                Omens = new[] { "Your breath hangs in the air longer than it should.", "Icicles hang from every eave, all pointing the same way.",
                    "The snow here doesn't crunch. It whispers.", "A robin lies frozen mid-song on a branch." },
                Twists = new[] { "The Sunstone wasn't stolen by {villain}. The temple's keepers in {hub} broke it themselves, years ago, to keep a secret buried under the ice.",
                    "{villain} is dying. When they die, the winter becomes permanent - it's their life holding back something worse." },
                ParleyOpen = new[] { "You walked through my storm. How tiresome.", "Come in from the warm. Stay." },
                ParleyBargain = new[] { "Give me the stone and I'll spare one village. One. Choose.", "Stay with me. In the ice you'll never grow old, never grieve." },
                ParleyRedeem = new[] { "It's warm. It hurts. I'd forgotten... I'd forgotten I used to cry. Let the spring come. Let me see it." },
                Gossip = new[] { "Save your seed. Spring's coming. Has to.", "They left a child on the mountain, that winter. Nobody says whose." },
                EndMercy = "The Sunstone is whole again, and its warmth breaks over the land like a sob. {villain} stands in the first spring rain, shaking, alive - and walks back to {hub} to meet the family that left them on the mountain. The planting is late. The harvest is good.",
                EndRuthless = "{villain} shatters like a frozen lake, and the winter breaks with them in one long night of thunder and melt-water. The floods take the lowlands. But spring comes, and in spring nobody asks questions.",
                EndBalanced = "The snow melts slowly, grudgingly. {villain} is gone into the high peaks. In {hub} they plant the seed that's left and say a prayer to the Sunstone, which sits on the altar, slightly cracked.",
                Words = new[] { "frozen", "white", "still", "bitter-cold", "silent" }
            });

            // Entry at index 9, id "barrow", the last entry added and so the last one Get checks.
            // Twists and EndBalanced use {hub}; Motives, Lore3, OnMerciful, OnRuthless and the
            // endings use {villain}. Glow (0.7, 1, 0.75) is an opaque pale green. As in every
            // theme, OnMerciful and OnRuthless each hold two lines that mirror one another, the
            // first line of each sharing its opening phrase, here "{villain} speaks through a
            // corpse at your fire".
            all.Add(new TaleTheme
            {
                Id = "barrow", Name = "The Restless Barrow", Mood = "dread",
                Tagline = "A king buried a thousand years rises from his barrow, and the dead remember their old oaths.",
                Agents = "the barrow-wights", Mac = "the King's Death-Mask",
                Glow = new Color(0.7f, 1f, 0.75f),
                Pieces = new[] { "the death-mask's left eye-stone", "the death-mask's right eye-stone", "the death-mask's gold brow",
                    "the king's burial crown, bent", "the funeral spear-head", "the death-mask's silver jaw",
                    "the king's ring, cut from his hand", "the burial shroud's gold thread" },
                Motives = new[] { "{villain} woke the dead king and rules in his name, promising the living that their ancestors will march again.",
                    "{villain} believes they are the old king's heir and that the dead owe them their oaths." },
                Lore1 = new[] { "The barrow on the hill has been open three months. Every night the grave-mist rolls further.",
                    "The barrow-wights call people by their great-grandparents' names." },
                Lore2 = new[] { "The old king was buried with a death-mask that holds his spirit asleep. Someone stole the mask.",
                    "The dead keep their oaths. Every family here swore to that king, once. The dead are coming to collect their sworn men." },
                Lore3 = new[] { "{villain} is already dead. They died opening the barrow, and the king wears them like a glove.",
                    "Put the mask back on the king and every oath is fulfilled. Every dead soul can rest." },
                Hooks = new[] { "The graves in the churchyard are empty. Not dug up - empty from the inside. The earth's piled up like they climbed out.",
                    "Grandfather came to the door last night. He's been dead eleven years. He said the king was calling the levy.",
                    "There's a mist that comes down from the barrow at dusk. Animals caught in it come out dead, and keep walking.",
                    "Our warriors went to close the barrow. Two came back. They don't sleep. They just stand facing the hill.",
                    "Someone's been digging up the old battle-field. They're not looking for treasure. They're collecting bones." },
                Clues = new[] { "The dead march past the {building} every night. Same path. Same time. You can set your clock by them.",
                    "Grave-mist pools thickest by the {building}. Something down there is calling it.",
                    "Someone has been leaving offerings at the {building} - coins, bread, a lock of hair. Payment to the dead.",
                    "The old burial roads run under the {building}. That's how they're getting in." },
                Taunts = new[] { "Your ancestors kneel to me. So will you.", "Death is only the end of the first oath.", "Join the levy. Your grandfather is waiting." },
                OnMerciful = new[] { "{villain} speaks through a corpse at your fire: 'You spare the living. The dead have long memories for that kind of foolishness.'",
                    "Grave-dirt on your doorstep, shaped into words: 'Soft.'" },
                OnRuthless = new[] { "{villain} speaks through a corpse at your fire: 'Every life you take, I gain a soldier. Keep going.'",
                    "Grave-dirt on your doorstep, shaped into words: 'Recruiter.'" },
                Omens = new[] { "Cold mist curls around your ankles.", "Somewhere a bell tolls, though there's no bell tower here.",
                    "The earth over a grave nearby has a hand-shaped hollow in it.", "You hear marching, far off, and then nothing." },
                Twists = new[] { "The barrow wasn't opened by {villain}. It was opened by the elders of {hub}, to raise an army against the raiders - and they lost control.",
                    "The old king was a good king. It's {villain} - the one wearing him - who wants war." },
                ParleyOpen = new[] { "Kneel. You are on the king's ground.", "The living, here? How warm you look." },
                ParleyBargain = new[] { "Give me the mask and I'll leave your dead in their graves. Your dead. Not the others.", "Swear to the king and you'll never die. Not truly." },
                ParleyRedeem = new[] { "The mask... it's cool. Quiet. The king is going back to sleep, and he's letting me go too. Thank you. Bury me beside him." },
                Gossip = new[] { "Don't walk past the churchyard at night.", "My grandfather sang about the old king. Said he was fair, for a king." },
                EndMercy = "The death-mask settles over the old king's face and the barrow sighs closed. {villain} is laid to rest at the king's feet with honour. Every night for a week, the dead walk once more - home, to their own graves - and lie down.",
                EndRuthless = "{villain} is hacked apart in the barrow's heart and the old king's bones are burned. The dead fall where they stand, all across the land, and stay down. It takes all summer to bury them. Nobody knows whose they are.",
                EndBalanced = "The barrow is sealed with stone and iron. The dead stop walking. {villain}'s fate is uncertain - the tomb-wrights swear they heard knocking. In {hub} they leave bread on the graves every winter now.",
                Words = new[] { "misty", "cold", "graveyard-quiet", "ancient", "restless" }
            });

            // Publishing happens in one reference assignment after all ten Add calls have
            // succeeded; from this point All.Count is 10 and the order is drowned, plague,
            // usurper, hunger, fey, dragon, feud, witch, frost, barrow. Moving this assignment
            // earlier would still be hidden from other threads by the type initializer lock, but
            // the constructor's own code would then be able to see a partial list through All.
            // Nothing here copies the list, so All and the local refer to the same object.
            All = all;
        }
    }
}
