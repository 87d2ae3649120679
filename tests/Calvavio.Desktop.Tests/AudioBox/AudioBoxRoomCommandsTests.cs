/*
 * Each test builds its own Room, starts it, drives it through its hub connection and then polls
 * the tab-separated lines the Room records: an action word, the card, a number that is 0 for
 * MusicPlayer and 1 for AlarmPlayer, the clip or input name and a volume. Most commands go through
 * InvokeAsync as InvokeCommand calls. The microphone test calls SetMicrophone and the script test
 * launches a component instead. Expectations are exact strings, so a volume must be written as the
 * Room writes it, such as "1" or "0.5", never "1.0". The Room is disposed by `await using` when
 * each test ends.
 */
using System.Globalization;
using Calvavio.ErcAudioBox.AudioCore;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.Tests.CoreServer;
using Room = Calvavio.Desktop.Tests.AudioBox.AudioBoxRuntimeTests.Room;

namespace Calvavio.Desktop.Tests.AudioBox;

/// <summary>What each sender of a room sends an Audio Box reaches the card, under the sender's own names.</summary>
[Collection("CoreServer")]
public class AudioBoxRoomCommandsTests
{
    /// <summary>
    /// Polls until room.Lines() holds this exact line; `what` names the awaited condition for
    /// WaitUntilAsync.
    /// </summary>
    private static Task WaitForLineAsync(Room room, string line, string what) =>
        CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Contains(line)), what);

    /// <summary>
    /// Sends the command type by its enum name; with no attributes given, an empty array goes to
    /// the hub.
    /// </summary>
    private static Task InvokeAsync(Room room, string objectId, CommandType commandType, params DtoTypedAttribute[] attributes) =>
        room.Hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, objectId, commandType.ToString(), attributes);

    [Fact]
    public async Task TheDesignersEffectsPauseAndGoOnFromWhereTheClipWas()
    {
        await using var room = new Room();
        await room.StartAsync();
        // As CommandModel writes PlayMedia (no volume change chosen).
        await InvokeAsync(room, "MusicPlayer", CommandType.PlayMedia, DtoTypedAttribute.FromValue("MediaFile", "tone.wav"),
            DtoTypedAttribute.FromValue("Position", TimeSpan.Zero), DtoTypedAttribute.FromValue("Loop", false));
        // No Volume attribute was sent, so the line carries volume 1.
        await WaitForLineAsync(room, "Play\tCard1\t0\ttone.wav\t1", "the music playing");

        await InvokeAsync(room, "MusicPlayer", CommandType.VideoPause);
        // A pause is logged as a Stop line for the same clip and player.
        await WaitForLineAsync(room, "Stop\tCard1\t0\ttone.wav\t1", "the music paused");
        await InvokeAsync(room, "MusicPlayer", CommandType.VideoStart);
        // The first Play line is still in the log, so waiting for the line alone would pass at
        // once; the resume must add a second, identical line.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Count(l => l == "Play\tCard1\t0\ttone.wav\t1") == 2), "the music going on");
    }

    [Fact]
    public async Task AStopWithAVolumeFadesToItBeforeItStops()
    {
        await using var room = new Room();
        await room.StartAsync();
        // The Media command is given only its file.
        await InvokeAsync(room, "MusicPlayer", CommandType.Media, DtoTypedAttribute.FromValue("MediaFile", "tone.wav"));
        await WaitForLineAsync(room, "Play\tCard1\t0\ttone.wav\t1", "the music playing");

        // Asks for a fade to 0.25 over 600 ms before the stop.
        await InvokeAsync(room, "MusicPlayer", CommandType.StopMedia, DtoTypedAttribute.FromValue("Volume", 0.25), DtoTypedAttribute.FromValue("Duration", TimeSpan.FromMilliseconds(600)));
        // Any Stop line will do; its volume is checked just below.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Any(l => l.StartsWith("Stop\t"))), "the music stopped");
        // At the stop the card had its last block (100 ms) at the end of the fade.
        Assert.InRange(double.Parse(room.Lines().First(l => l.StartsWith("Stop\t")).Split('\t')[4], CultureInfo.InvariantCulture), 0.25, 0.5);

        // The fade was the stopped sound's: the next one plays at the volume of before the stop.
        await InvokeAsync(room, "MusicPlayer", CommandType.Media, DtoTypedAttribute.FromValue("MediaFile", "tone.wav"));
        // Two Play lines in all: the one from before the stop plus this new one.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Count(l => l.StartsWith("Play\t")) == 2), "the music playing again");
        // The newest Play line is at volume 1, so the 0.25 fade did not carry over.
        Assert.Equal("Play\tCard1\t0\ttone.wav\t1", room.Lines().Last(l => l.StartsWith("Play\t")));

        // A clip started during a fading stop (the Designer's PlayMedia, no volume) plays at the volume of before the stop, and stays at it.
        await InvokeAsync(room, "AlarmPlayer", CommandType.Media, DtoTypedAttribute.FromValue("MediaFile", "tone.wav"));
        // AlarmPlayer's lines carry 1 in the third field.
        await WaitForLineAsync(room, "Play\tCard1\t1\ttone.wav\t1", "the alarm playing");
        await InvokeAsync(room, "AlarmPlayer", CommandType.StopMedia, DtoTypedAttribute.FromValue("Volume", 0.1), DtoTypedAttribute.FromValue("Duration", TimeSpan.FromSeconds(2)));
        // Waits for a Volume line on player 1, so the next play arrives while the 2-second fade is
        // running.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Any(l => l.StartsWith("Volume\tCard1\t1\t"))), "the alarm fading");
        await InvokeAsync(room, "AlarmPlayer", CommandType.PlayMedia, DtoTypedAttribute.FromValue("MediaFile", "tone.wav"));
        // The new play first stops the fading clip.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Any(l => l.StartsWith("Stop\tCard1\t1\t"))), "the faded alarm stopped");
        // 2500 ms outlasts the 2-second fade, so any volume change it still made would now be
        // logged.
        await Task.Delay(2500);
        // SkipWhile drops player 1's lines before its first Stop and Skip(1) drops that Stop, so
        // exactly one Play at volume 1 may follow, with no Volume lines.
        Assert.Equal(["Play\tCard1\t1\ttone.wav\t1"], room.Lines().Where(l => l.Contains("\tCard1\t1\t")).SkipWhile(l => !l.StartsWith("Stop\t")).Skip(1));
    }

    [Fact]
    public async Task TheDesignersTestPanelPlaysAtItsVolume()
    {
        await using var room = new Room();
        await room.StartAsync();
        // StartMedia carries its own Volume of 0.5, and the Play line must show it.
        await InvokeAsync(room, "AlarmPlayer", CommandType.StartMedia, DtoTypedAttribute.FromValue("MediaFile", "tone.wav"), DtoTypedAttribute.FromValue("Volume", 0.5));
        await WaitForLineAsync(room, "Play\tCard1\t1\ttone.wav\t0.5", "the alarm playing at half volume");
    }

    [Fact]
    public async Task AScriptsFadeVolumeFadesThePlayer()
    {
        await using var room = new Room();
        await room.StartAsync();
        await InvokeAsync(room, "MusicPlayer", CommandType.MediaPlay, DtoTypedAttribute.FromValue("MediaFile", "tone.wav"));
        await WaitForLineAsync(room, "Play\tCard1\t0\ttone.wav\t1", "the music playing");

        await InvokeAsync(room, "MusicPlayer", CommandType.Volume, DtoTypedAttribute.FromValue("Volume", 0.25), DtoTypedAttribute.FromValue("Duration", TimeSpan.FromMilliseconds(600)));
        // The fade ends on an exact Volume line at 0.25.
        await WaitForLineAsync(room, "Volume\tCard1\t0\ttone.wav\t0.25", "the music faded");
        // The fade passes through volumes between the two.
        Assert.Contains(room.Lines(), l => l.StartsWith("Volume\tCard1\t0\ttone.wav\t0.") && l != "Volume\tCard1\t0\ttone.wav\t0.25");
    }

    [Fact]
    public async Task TheOperatorMicrophoneSpeaksOnTheDestinationsOutputUntilClosed()
    {
        await using var room = new Room();
        await room.StartAsync();
        // Opening the microphone: the arguments are "press1", the destination "ToMusic" and true.
        await room.Hub.Invoke("SetMicrophone", "press1", "ToMusic", true);
        // Mic1 plays on player 0, MusicPlayer's number, at volume 1.
        await WaitForLineAsync(room, "Play\tCard1\t0\tMic1\t1", "the microphone on the music's output");

        await room.Hub.Invoke("SetMicrophone", "press1", "ToMusic", false);
        // Passing false closes it, which is logged as a Stop line.
        await WaitForLineAsync(room, "Stop\tCard1\t0\tMic1\t1", "the microphone closed");
    }

    [Fact]
    public async Task AScriptsEnableInputSpeaksOnThePlayerUntilDisabled()
    {
        await using var room = new Room();
        // onActivate enables MicInput at 50 and then disables it; isFinished returning false keeps
        // the component running.
        await room.StartAsync(PlaybackProfile.Stable, new CfgLogicComponent
        {
            Id = "Show", Title = "Show", PresentationType = PresentationType.Operation, UseCustomScript = true,
            Script = "function onActivate() { enableInput('MicInput', 0, 'Music', 50); disableInput('MicInput', 1); } function isFinished() { return false; }"
        });
        // Launching the component through VisualTaskManager runs its script.
        await room.Hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "VisualTaskManager", nameof(ActionType.Launch), new[] { DtoTypedAttribute.FromValue("TaskId", "Show") });
        // At its volume (50%), as the Designer's effect gives one too.
        await WaitForLineAsync(room, "Play\tCard1\t0\tMic1\t0.5", "the microphone on the music's output");
        // The Stop line keeps the 0.5 volume the input was opened with.
        await WaitForLineAsync(room, "Stop\tCard1\t0\tMic1\t0.5", "the microphone closed");
    }

    [Fact]
    public async Task AnMp3ClipPlaysToItsEnd()
    {
        await using var room = new Room();
        await room.StartAsync();
        await InvokeAsync(room, "MusicPlayer", CommandType.MediaPlay, DtoTypedAttribute.FromValue("MediaFile", "tone.mp3"));
        // An End line means the clip reached its end rather than being stopped.
        await WaitForLineAsync(room, "End\tCard1\t0\ttone.mp3\t1", "the MP3 played through");
    }

    [Fact]
    public async Task TheSavedPlaybackProfileOpensTheCardsAndTheCapabilitiesAreFoundUnderTheBoxId()
    {
        await using var room = new Room();
        // Starting with the Fast profile opens the card with that profile's look-ahead in
        // milliseconds.
        await room.StartAsync(PlaybackProfile.Fast);
        Assert.Contains($"Open\tCard1\t{PlaybackProfile.Fast.AheadMilliseconds()}", room.Lines());

        // The Designer asks for them by the device's HardwareId.
        var capabilities = await room.Core.Api.GetAudioCapabilitiesAsync("AB01");
        // Exactly one card, Card1, is reported for the box.
        Assert.Equal("Card1", Assert.Single(capabilities.AudioCards).AudioCardId);
    }
}
