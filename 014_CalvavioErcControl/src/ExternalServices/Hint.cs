using System.Text.Json;

namespace Calvavio.ErcControl.ExternalServices;

public class Hint {
  public string Text { get; set; }
  public string VideoFile { get; set; }
  public string ImageFile { get; set; }
  public string AudioFile { get; set; }
  public int VolumePercentage { get; set; }

  public string IntroId { get; set; }

  public string IntroMedia { get; set; }
}

public sealed class HintPlaybackSequence {
  private Hint _pending;

  public Hint Initial { get; }

  public bool HasIntroduction => _pending != null;

  /// <summary>
  /// Returns the parked hint for the completed intro id, or null when the id
  /// is empty or is not the one this sequence expects.
  /// </summary>
  public Hint CompleteIntroduction(string id) {
    if (_pending == null || string.IsNullOrEmpty(id) || id != Initial.IntroId) {
      return null;
    }
    var hint = _pending;
    _pending = null;
    return hint;
  }
}
