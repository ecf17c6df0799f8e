/*
 * Raises the Ball Vacuum's skills to their maximum levels, so the run starts with the biggest
 * carry capacity and the strongest suction the game offers.
 */
using TwoPixels.Services.Skill;

namespace ValsaTro
{
    public static class Upgrades
    {
        /// <summary>
        /// Returns how many hand vacuum skills were raised (0 when all were already at their maximum),
        /// which ends the retries; -1 while the skill service is missing or not initialized, so the
        /// caller tries again on its next pass.
        /// </summary>
        public static int MaxHandVacuum(SkillService skills)
        {
            if (skills == null || !(bool)skills || !skills.IsInitialized) return -1;
            int raised = 0;
            foreach (var s in skills.Skills)
            {
                if (s == null || s.ToolId != TwoPixels.Player.ToolIds.HandVacuum || s.Level >= s.MaxLevel) continue;
                skills.SetSkillLevel(s.Id, s.MaxLevel);
                raised++;
            }
            if (raised > 0) Plugin.Log.LogInfo($"Ball Vacuum skills raised to their maximum ({raised})");
            return raised;
        }
    }
}
