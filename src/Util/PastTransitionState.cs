using System;
using UnityEngine;
using Dungeonator;

namespace LoopTheGungeon.Util
{
    /// <summary>
    /// The fields are volatile, so each read sees the latest write. The three fields are set
    /// separately, not as one atomic update.
    /// </summary>
    public static class PastTransitionState
    {
        // Set when we initiate/commit a fs->past transition.
        public static volatile bool GoingToPast;

        // True while we are currently in the past.
        public static volatile bool InPast;

        // Last resolved past-bound fs_* scene name.
        public static volatile string TargetScene;

        public static void Reset()
        {
            GoingToPast = false;
            InPast = false;
            TargetScene = null;
        }

        public static void MarkPastRequested(string sceneName)
        {
            GoingToPast = true;
            // An empty name is stored as null.
            TargetScene = string.IsNullOrEmpty(sceneName) ? null : sceneName;
        }

        /// <summary>
        /// True for the scenes of the past pipeline: any fs_* scene and tt6.
        /// </summary>
        public static bool IsPastPipelineSceneName(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return false;
            // The comparison ignores case, so "FS_" prefixes also count.
            if (sceneName.StartsWith("fs_", StringComparison.OrdinalIgnoreCase)) return true;
            if (sceneName.Equals("tt6", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
