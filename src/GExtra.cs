/*
 * Maps the ids "wyrm" and "tafl" to display names and player-facing rule texts.
 */
namespace FairyRace;

// Display names and rules for Wyrm's Ante (dragon tricks with an ante) and
// the King's Table (tafl).
public static class GExtra
{
    /// <summary>
    /// Any other id is returned unchanged as its own name.
    /// </summary>
    public static string Name(string id)
        => id == "wyrm" ? "Wyrm's Ante" : id == "tafl" ? "King's Table" : id;

    /// <summary>
    /// Unknown ids get empty rules.
    /// </summary>
    public static string Rules(string id) => id switch
    {
        "wyrm" => "Everyone antes and holds six cards; the suits are dragon colours. Three flights: everyone plays one card, the leader first. Follow the leader's colour with a stronger card and the hoard pays you an ante. The strongest card of the leader's colour leads next. After three flights the strongest three cards played take the pot.",
        "tafl" => "Two players: the attackers try to trap the king on all four sides (three and the throne); the defenders try to bring him to a corner. Pieces move like a rook. Catch an enemy piece between two of yours (or one of yours and a corner or the empty throne) to take it. Both ante; the winner takes the pot; 80 moves without a winner split it.",
        _ => "",
    };
}
