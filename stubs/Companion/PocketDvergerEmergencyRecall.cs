// Stand-in for the companion mod's emergency recall: not the mod itself. It exists so the plugin's
// runtime guard has a real method to find by name, patch, and let run or suppress.
using System;

namespace SakeysPocketDverger
{
    public static class PocketDvergerEmergencyRecall
    {
        /// <summary>
        /// Recalls the player's companion and says so, so a run shows whether the recall happened.
        /// </summary>
        public static void Trigger(Player player, string reason)
        {
            Console.WriteLine("[Pocket Dverger] Emergency recall (" + reason + "): the companion returns to " + player.name + ".");
        }
    }
}
