namespace FairyRace
{
    public partial class FairyTraits
    {
        /// <summary>
        /// A potion's growth or shrinking: Enlarge/Reduce's size change, free and with no spell
        /// needed. SizeFromItemEnd undoes it when the potion wears off.
        /// </summary>
        public void SizeFromItem(bool enlarge)
        {
            Enlarged = enlarge;
            Reduced = !enlarge;
            SetScale(enlarge ? EnlargeMultiplier : ReduceMultiplier);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(enlarge ? "$fairy_enlarged" : "$fairy_reduced"));
        }

        /// <summary>Back to normal size, unless something else has changed the size since.</summary>
        public void SizeFromItemEnd(bool enlarge)
        {
            if (enlarge ? !Enlarged : !Reduced) return;
            SetScale(1f);
            Enlarged = Reduced = false;
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_normal_size"));
        }
    }
}
