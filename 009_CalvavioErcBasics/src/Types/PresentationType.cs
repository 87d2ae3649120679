/*
 * Presentation kinds with explicit numbers, so each value stays fixed however the members are
 * ordered. None at 0 is the default.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum PresentationType
    {
        None = 0,
        Action = 1,
        Puzzle = 2,
        Experience = 3,
        Lock = 4,
        Switch = 5,
        Trigger = 6,
        System = 7,
        Hint = 8,
        Summary = 9,
        Audio = 10,
        Video = 11,
        Light = 12,
        /// <summary>
        /// No member takes 13, so casting 13 to this type gives a value with no name.
        /// </summary>
        OperationalSwitch = 14,
        TaskGroup = 15,
        Process = 16,
        Logic = 17,
        Operation = 18,
        Button = 19,
        EditableDialog = 20,
        Informative = 21,
        Display7 = 22,
        CompassDisplayMatrix = 23,
        ContactControlMatrix = 24,
        Bell = 25,
        Intercom = 26,
        // Component types the Designer's older views name (no type above means the same).
        Task = 27,
        /// <summary>
        /// 28 and 29 are left unassigned between Task and InteractiveTask.
        /// </summary>
        InteractiveTask = 30,
        Wait = 31,
        GPAC = 32,
        GShow = 33,
        Timer = 34,
        Avatar = 35,
        GEvents = 36,
        GEnv = 37,
        GSound = 38,
    }

}
