/*
 * Immutable audio load outcome: a state, plus operating system and error text that default to
 * null.
 */
using System;

namespace Calvavio.ErcDesigner.DataModels
{
    public sealed class AudioLoadResult
    {
        public Types.AudioLoadState State { get; init; }
        public string OperatingSystem { get; init; } = null;
        public string ErrorMessage { get; init; } = null;
    }
}
