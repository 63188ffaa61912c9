namespace FairyRace;

public static partial class FairySelfTest
{
}
