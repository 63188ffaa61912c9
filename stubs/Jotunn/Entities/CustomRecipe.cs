// Stand-in for Jotunn, written for this plug-in: CustomRecipe.
using Jotunn.Configs;

namespace Jotunn.Entities
{
    /// <summary>
    /// A recipe for the game's ObjectDB. Its crafting station and ingredients are named by prefab
    /// and looked up when the recipe lands in ObjectDB.
    /// </summary>
    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        internal string CraftingStation;
        internal RequirementConfig[] Requirements = new RequirementConfig[0];

        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
        }
    }
}
