// BossKind is the name the XP and self-test code give to a table entry's kind (BossLevelTable.EntryKind).
global using BossKind = FairyRace.BossLevelTable.EntryKind;
