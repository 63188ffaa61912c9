namespace FairyRace
{
    /// <summary>A prop the mood asks for (Prop) and the prefab that shows it.</summary>
    public class RProp
    {
        public string Prop;
        public string Prefab;
    }
}
