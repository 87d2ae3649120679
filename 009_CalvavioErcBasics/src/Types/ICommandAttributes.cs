namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Attribute names of commands, grouped by the kind of command; used through nameof, so each
    /// name is the attribute key.
    /// </summary>
    public interface ICommandAttributes
    {
        public static class General { public const string Duration = nameof(Duration); }
        public static class Ducking { public const string Level = nameof(Level); }
        public static class Light
        {
            public const string Color = nameof(Color);
            public const string Intensity = nameof(Intensity);
            public const string Temperature = nameof(Temperature);
        }
        public static class LightingScene
        {
            public const string Scene = nameof(Scene);
            public const string Param = nameof(Param);
        }
        public static class RepeatingPulse { public const string Value = nameof(Value); }
        public static class SimpleAudio
        {
            public const string MediaFile = nameof(MediaFile);
            public const string Volume = nameof(Volume);
            public const string Position = nameof(Position);
            public const string Loop = nameof(Loop);
        }
        public static class SimpleAudioMicrophone { public const string OperatorMicrophone = nameof(OperatorMicrophone); }
        public static class Stream
        {
            public const string Text = nameof(Text);
            public const string SpeedFactor = nameof(SpeedFactor);
            public const string PatternFile = nameof(PatternFile);
            public const string MediaFile = nameof(MediaFile);
        }
    }
}
