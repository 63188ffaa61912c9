namespace FairyRace;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>King's Table - 49-square hnefatafl. Black attacks, white defends; the King escapes to any corner,
/// the attackers win by taking him or hemming him in on four sides. Drawn after MaxMoves moves; a side left
/// without a legal move loses.</summary>
public static class GTafl
{
	public const int N = 7, Empty = 0, Att = 1, Def = 2, King = 3, MaxMoves = 80;
	/// <summary>
	/// Row-major index: square i sits at row i / N, column i % N, so 24 is row 3, column 3.
	/// </summary>
	public const int Throne = 24;	// d4, the centre square; the King starts on it.

	static readonly int[] Corners = { 0, 6, 42, 48 };
	/// <summary>
	/// Listed in pairs beside corners 0, 6, 42 and 48; attackers sitting here block the King's
	/// approach.
	/// </summary>
	static readonly int[] Guards = { 1, 7, 5, 13, 35, 43, 41, 47 };	// the eight squares one short of a corner

	public static bool IsCorner(int i) => i == 0 || i == 6 || i == 42 || i == 48;

	/// <summary>
	/// Score doubles as the side marker in this game: 1 attacks, 2 defends, set in Start.
	/// </summary>
	public static int Attacker(GTable t) { foreach (int i in t.Occupied()) if (t.S[i].Score == 1 && t.S[i].InPot > 0) return i; return -1; }
	public static int Defender(GTable t) { foreach (int i in t.Occupied()) if (t.S[i].Score == 2 && t.S[i].InPot > 0) return i; return -1; }

	public static void Start(GTable t)
	{
		// The attacker is the first active seat after the dealer and the defender the next; a lone
		// active player finds himself again, hence the bl == dv check.
		int bl = t.Next(t.Dealer, x => !x.Empty && !x.SitOut), dv = bl >= 0 ? t.Next(bl, x => !x.Empty && !x.SitOut) : -1;
		if (bl < 0 || dv < 0 || bl == dv) { t.Phase = "idle"; t.Say("King's Table needs two players."); return; }
		GRules.Ante(t, bl); GRules.Ante(t, dv);
		t.S[bl].Score = 1; t.S[dv].Score = 2;
		t.S[bl].Last = "attacks"; t.S[dv].Last = "defends the king";
		t.Board.Clear();
		for (int idx = 0; idx < N * N; idx++) t.Board.Add(Empty);
		t.Board[Throne] = King;
		foreach (int i in new[] { 17, 31, 23, 25 }) t.Board[i] = Def;
		foreach (int i in new[] { 3, 10, 38, 45, 21, 22, 26, 27 }) t.Board[i] = Att;
		t.Street = 0;
		t.Say($"{t.S[bl].Name} attacks, {t.S[dv].Name} defends the king. Both ante {Math.Max(1, t.Ante)}.");
		t.Phase = "act"; GRules.SetTurn(t, bl);
	}

	public static bool Mine(int piece, bool attacker) => attacker ? piece == Att : (piece == Def || piece == King);

	// ---- legal moves ----------------------------------------------------
	public static List<(int, int)> Moves(List<int> b, bool attacker)
	{
		var r = new List<(int, int)>();
		for (int i = 0; i < N * N; i++)
		{
			if (!Mine(b[i], attacker)) continue;
			bool kg = b[i] == King; int row = i / N, col = i % N;
			foreach (var d in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
			{
				for (int s = 1; s < N; s++)
				{
					int rr = row + d.Item1 * s, cc = col + d.Item2 * s;
					if (rr < 0 || rr >= N || cc < 0 || cc >= N) break;
					int j = rr * N + cc;
					if (b[j] != Empty) break;
					// only the King may land on or pass over the throne and the corners
					if (j == Throne && !kg) break;
					if (IsCorner(j) && !kg) break;
					r.Add((i, j));
				}
			}
		}
		return r;
	}

	// A square hostile to the side named by `toAttacker`: a corner, the empty throne, or a piece of the other side.
	static bool Hostile(List<int> b, int j, bool toAttacker) => IsCorner(j) || (j == Throne && b[j] == Empty) || (toAttacker ? (b[j] == Def || b[j] == King) : b[j] == Att);

	/// <summary>Move a piece, resolve captures. Returns how many were taken.</summary>
	public static int Apply(List<int> b, int from, int to)
	{
		int p = b[from]; b[from] = Empty; b[to] = p;
		bool att = p == Att; int taken = 0;
		int row = to / N, col = to % N;
		foreach (var d in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
		{
			// Only custodial capture by the mover: a piece that steps between two enemies itself
			// is never taken.
			int r1 = row + d.Item1, c1 = col + d.Item2;		// the enemy between us and the trap
			int r2 = row + 2 * d.Item1, c2 = col + 2 * d.Item2;	// the hostile square beyond
			if (r2 < 0 || r2 >= N || c2 < 0 || c2 >= N) continue;
			int mid = r1 * N + c1, far = r2 * N + c2;
			// The King is neither Def nor Att for this test, so Apply never removes him; attackers
			// win only by surrounding him in Winner.
			bool enemy = att ? b[mid] == Def : b[mid] == Att;
			if (!enemy) continue;
			if (Hostile(b, far, !att)) { b[mid] = Empty; taken++; }
		}
		return taken;
	}

	/// <summary>0 none, 1 attackers win (King captured), 2 defenders win (King reached a corner).</summary>
	public static int Winner(List<int> b)
	{
		int k = b.IndexOf(King);
		if (k < 0) return 1;
		if (IsCorner(k)) return 2;
		int kr = k / N, kc = k % N, around = 0;
		foreach (var d in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
		{
			int r = kr + d.Item1, c = kc + d.Item2;
			if (r < 0 || r >= N || c < 0 || c >= N) continue;
			int j = r * N + c;
			// The throne counts as one side, so a King beside it needs three attackers; board
			// edges never count, so a King on an edge can't be hemmed in.
			if (b[j] == Att || j == Throne) around++;
		}
		if (around >= 4) return 1;		// surrounded outright
		// With no attackers left the defenders win even if the King is still on the board.
		if (!b.Contains(Att)) return 2;	// nothing left to take him with
		return 0;
	}

	public static string Action(GTable t, int seat, string verb, int from, int to)
	{
		if (verb != "move") return "Move a piece.";
		bool att = t.S[seat].Score == 1;
		if (from < 0 || from >= N * N || to < 0 || to >= N * N) return "That isn't on the board.";
		if (!Mine(t.Board[from], att)) return "That isn't your piece.";
		if (!Moves(t.Board, att).Contains((from, to))) return "That piece can't go there.";
		int taken = Apply(t.Board, from, to);
		// Street counts single moves of both sides together, so MaxMoves 80 is forty moves each.
		t.Street++;
		var me = t.S[seat]; me.Last = (t.Board[to] == King ? "king " : "") + Cell(from) + "-" + Cell(to) + (taken > 0 ? " takes " + taken : "");
		t.Say($"{me.Name} moves {me.Last}.");
		int w = Winner(t.Board);
		int A = Attacker(t), D = Defender(t);
		if (w != 0) { Win(t, w == 1 ? A : D, w == 1 ? "the king is trapped" : "the king reaches a corner"); return null; }
		if (t.Street >= MaxMoves) { Draw(t); return null; }
		int nx = att ? D : A;
		// Checked after the win test and the draw cap, so a move that wins or hits the cap ends
		// the game before stalemate is looked at.
		if (Moves(t.Board, !att).Count == 0) { Win(t, seat, "the other side can't move"); return null; }	// stalemate loses
		GRules.SetTurn(t, nx);
		return null;
	}

	public static string Cell(int i) => "" + "abcdefg"[i % N] + (N - i / N);
	static void Win(GTable t, int seat, string how) { int p = t.Pot; t.S[seat].Stack += p; t.Pot = 0; t.S[seat].Last = "wins " + p; GRules.EndHand(t, t.S[seat].Name + " wins King's Table (" + how + ") and takes " + p + "."); }
	static void Draw(GTable t)
	{
		// In a draw the attacker takes any odd chip.
		int A = Attacker(t), D = Defender(t), half = t.Pot / 2; int rem = t.Pot - half * 2;
		t.S[A].Stack += half + rem; t.S[D].Stack += half; t.Pot = 0;
		GRules.EndHand(t, "King's Table: " + MaxMoves + " moves and no end - " + t.S[A].Name + " and " + t.S[D].Name + " split the pot.");
	}

	// ---- evaluation -------------------------------------------------------
	static int CornerRoads(List<int> b) { int k = b.IndexOf(King); if (k < 0) return 0; return Moves(b, false).Count(m => m.Item1 == k && IsCorner(m.Item2)); }
	static int Score(List<int> b, bool attacker)	// higher is better for `attacker`
	{
		int w = Winner(b);
		if (w == 1) return attacker ? 10000 : -10000;
		if (w == 2) return attacker ? -10000 : 10000;
		int At = b.Count(x => x == Att), De = b.Count(x => x == Def), kRow = b.IndexOf(King);
		int kDist = Corners.Min(c => Math.Abs(c / N - kRow / N) + Math.Abs(c % N - kRow % N));
		int adj = 0, kr = kRow / N, kc = kRow % N;	// attackers squatting beside the king
		foreach (var d in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }) { int r = kr + d.Item1, c = kc + d.Item2; if (r >= 0 && r < N && c >= 0 && c < N && b[r * N + c] == Att) adj++; }
		int roads = CornerRoads(b);
		int threats = 0;
		// Counts King moves after which he would have an open road to a corner on the following
		// move.
		foreach (var m in Moves(b, false)) if (m.Item1 == kRow && Moves(new List<int>(b) { [kRow] = Empty, [m.Item2] = King }, false).Any(x => x.Item1 == m.Item2 && IsCorner(x.Item2))) threats++;
		int guards = Guards.Count(g => b[g] == Att);
		// Positive favours the defenders; weights make open corner roads and attackers on guard
		// squares dominate piece counts.
		int v = De * 12 - At * 9 - kDist * 4 + roads * 60 + threats * 25 - adj * 15 - guards * 60;
		return attacker ? -v : v;
	}

	public static string Npc(GTable t, int seat)
	{
		bool att = t.S[seat].Score == 1;
		var all = Moves(t.Board, att);
		if (all.Count == 0) return "move 0 0";
		// one ply of lookahead: a move is worth the worst the opponent's best reply leaves, plus a little noise
		int best = int.MinValue; var bm = all[0];
		foreach (var (f, to2) in all)
		{
			var nb = new List<int>(t.Board); Apply(nb, f, to2);
			int s = Score(nb, att);
			if (Winner(nb) == 0)
			{
				int worst = int.MaxValue;
				foreach (var r in Moves(nb, !att))
				{
					var nb2 = new List<int>(nb); Apply(nb2, r.Item1, r.Item2);
					worst = Math.Min(worst, Score(nb2, att));
				}
				// A position with no reply keeps its own score; Winner doesn't score the
				// opponent's stalemate as a loss.
				if (worst != int.MaxValue) s = worst;
			}
			// Noise grows with Style: 0-5 at Style 0, 0-9 at Style 1, so higher-style bots play
			// less predictably.
			s += t.Rng.Next(0, 6 + 4 * t.S[seat].Style);
			if (s > best) { best = s; bm = (f, to2); }
		}
		return "move " + bm.Item1 + " " + bm.Item2;
	}
}
