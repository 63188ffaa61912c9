namespace FairyRace
{
    /// <summary>Someone who lives in a realm. At is the label of the building they keep to.</summary>
    public class RNpc
    {
        public string Name, Race, Role, Trait, Want, Secret, At;
        public FolkLook Look;
    }
}
