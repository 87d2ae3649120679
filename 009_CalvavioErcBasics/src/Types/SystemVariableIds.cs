using System;

namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Well-known names of system variables that scripts read and write; each value is a lookup
    /// key, so renaming a string breaks every script and binding that uses the old name.
    /// </summary>
    public static class SystemVariableIds
    {
        // 1: actual state
        // 2 - 9: (future) additional game states
        public const String GameState = "System.GameState";

        ///TRUE:  Game is finished successful
        ///FALSE: Game is not finished successful
        public const String IsFinishedSuccess = "System.IsFinishedSuccess";


        ///TRUE:  Game is finished failed
        ///FALSE: Game is not finished failed
        public const String IsFinishedFailed = "System.IsFinishedFailed";

        /// number (decimals allowed) in seconds; 
        /// might become negative if user pass the 0 barrier
        /// Pause timer, but don't touch the time, if less then 0. 
        public const String RemainingSeconds = "System.RemainingSeconds";

        /// number (decimals allowed) in seconds; 
        /// elapsed time between start of game and simulation time of the game         
        public const String GameElapsedSeconds = "System.GameElapsedSeconds";

        /// number (decimals allowed) in seconds; 
        /// Wallclock Elapsed time between start of game and simulation time of the game         
        public const String WallElapsedSeconds = "System.WallElapsedSeconds";

        /// number (decimals allowed) in seconds; 
        /// Sum of all at script runtime: RemainingSeconds + CorrectionSeconds
        public const String TotalGameSeconds = "System.TotalGameSeconds";

        /// number (decimals allowed) in seconds; 
        public const String CorrectionSeconds = "System.CorrectionSeconds";

        ///TRUE:  Timer is running
        ///FALSE: Timer is not running
        public const String TimeRunning = "System.TimeRunning";

        /// Please pause the game!
        /// - Set the actual value when setting TRUE!
        /// - Please set "System.TimeRunning" to TRUE at the end of your OnGameStart
        /// - Don't ever change the "System.GameState" at this point
        /// - Please care about time transition: display may be less precise but who cares. 
        ///   Please DON'T stop the time and add it again! I changed the behavior
        ///   that the runtime add the delta as defined on OnGameStart later!
        ///
        /// Users may pause the game:
        /// - Please start the timer with TRUE and set the actual value. 
        ///   Don't ever change the "System.GameState" unless you are targeting game state "Stopped"
        /// - Please care about time transition: display may be less precise but who cares.
        /// Do NOT set to FALSE, except on game state change, when you tended to leave the game!!
        ///
        /// TRUE:  Timer is paused
        /// FALSE: Timer is not paused
        /// (on get: returns TRUE is timer is paused or it is simply not running)
        public const String IsPaused = "System.IsPaused";

        /// value in percent from 0 till 1.0
        public const String CompletionPercentage = "System.CompletionPercentage";

        /// <summary>
        /// Key only; the shown code gives no value range or format for it.
        /// </summary>
        public const String Language = "System.Language";


        /// <summary>
        /// Key only; DefaultSkillLevel below is the skill level value used when none is chosen.
        /// </summary>
        public const String SkillLevel = "System.SkillLevel";

        /// number between 1 and 10; reading only
        public const String TeamCount = "System.TeamCount";

        /// reading only
        public const String TeamInfo = "System.TeamInfo";

        /// <summary>
        /// This is a skill level value, not a variable name, which is why it carries no "System."
        /// prefix.
        /// </summary>
        public const String DefaultSkillLevel = "Normal";
    }
}
