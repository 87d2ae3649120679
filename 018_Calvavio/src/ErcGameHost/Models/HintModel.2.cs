/*
 * Holds one hint's texts and media file references, built from a configuration entry or from a
 * single custom text. Three display strings are derived from them: a single-line info text, a
 * multi-line info text and a selection text. All three are computed in the constructors and
 * refreshed only when UpdateInfoText is called. Texts are chosen through GameLanguageHelper using
 * RoomManager.Instance.GameInfo. Display strings use the first listed language, while
 * GetLanguageBasedText uses the currently selected one. Because of this,
 * RoomManager.Instance.GameInfo must be available when a hint is created.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Calvavio.ErcGameHost.Models;

/// <summary>
/// Hint-Model currently contains texts and file reference but will be surely expanded with new capabilities.
/// </summary>
public class HintModel : INotifyPropertyChanged
{
    public HintModel(CfgHint cfgHint)
    {
        _id = cfgHint.Id;
        _name = cfgHint.Name;
        // A null text list becomes empty, so the text branches can read Length.
        _textList = cfgHint.TextList ?? Array.Empty<string>();
        _videoFile = cfgHint.VideoFileName;
        _imageFile = cfgHint.ImageFileName;
        _audioFile = cfgHint.AudioFileName;
        _relatedTaskId = cfgHint.RelatedTaskId;

        UpdateInfoText();
    }

    /// <summary>
    /// Name, id, media files and related id stay null, so the info text renders its name part as
    /// "[]".
    /// </summary>
    public HintModel(string customText)
    {
        _textList = new[] { customText };

        UpdateInfoText();
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    public string Name => _name;

    public string Id => _id;

    public string[] TextList => _textList;

    public string VideoFile => _videoFile;

    public string ImageFile => _imageFile;

    public string AudioFile => _audioFile;

    public string RelatedLogicComponentId => _relatedTaskId;

    public string InfoText
    {
        get => _infoText;
        set
        {
            if (value != _infoText)
            {
                _infoText = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string InfoTextMultiLine
    {
        get => _infoTextMultiLine;
        set
        {
            if (value != _infoTextMultiLine)
            {
                _infoTextMultiLine = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string SelectionDisplayText
    {
        get => _selectionDisplayText;
        private set
        {
            if (value != _selectionDisplayText)
            {
                _selectionDisplayText = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string GetLanguageBasedText()
    {
        // Uses the current game language, unlike the display strings, which use the first
        // configured language.
        return GameLanguageHelper.GetLanguageBasedText(_textList, RoomManager.Instance.GameInfo.Language);
    }

    private string GetDisplayText()
    {
        return GameLanguageHelper.GetLanguageBasedText(_textList, RoomManager.Instance.GameInfo.Languages?.FirstOrDefault());
    }

    /// <summary>
    /// Intended for raw UI displays, but in the moment it is better to use the prefix in UI logic.
    /// </summary>
    public static string GetLanguageBasedPrefix()
    {
        var languages = RoomManager.Instance.GameInfo.Languages;
        if (languages == null
            || languages.Length == 0
            || string.Equals(languages[0], RoomManager.Instance.GameInfo.Language, StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        return "[" + RoomManager.Instance.GameInfo.Language + "]";
    }

    /// <summary>
    /// Only present parts are listed, and media parts show the file name without extension. A hint
    /// named "Door" with a text and video "clips/door.mp4" gives "[Door] Text: …, Video: door". The
    /// multiline form puts the name and each part on separate lines.
    /// </summary>
    private string GetInfoText(bool multiline)
    {
        var row = new List<string>();

        if (_textList.Length > 0)
        {
            row.Add($"Text: " + GetDisplayText());
        }

        if (!string.IsNullOrEmpty(_videoFile))
        {
            row.Add($"Video: " + Path.GetFileNameWithoutExtension(_videoFile));
        }
        if (!string.IsNullOrEmpty(_imageFile))
        {
            row.Add($"Image: " + Path.GetFileNameWithoutExtension(_imageFile));
        }
        if (!string.IsNullOrEmpty(_audioFile))
        {
            row.Add($"Audio: " + Path.GetFileNameWithoutExtension(_audioFile));
        }

        if (multiline)
        {
            return "[" + _name + "]" + $"\n" + string.Join('\n', row);
        }

        return "[" + _name + "] " + string.Join(", ", row);
    }

    /// <summary>
    /// Recomputes all three display strings; call it again after game languages change, since they
    /// are not recalculated on their own.
    /// </summary>
    public void UpdateInfoText()
    {
        InfoText = GetInfoText(false);
        InfoTextMultiLine = GetInfoText(true);
        SelectionDisplayText = GetSelectionDisplayText();
    }

    /// <summary>
    /// Omits the name and labels, and skips a text that is empty or whitespace. The remaining parts
    /// are joined with a spaced bullet.
    /// </summary>
    private string GetSelectionDisplayText()
    {
        var row = new List<string>();

        var text = GetDisplayText();
        if (!string.IsNullOrWhiteSpace(text))
        {
            row.Add(text);
        }

        if (!string.IsNullOrEmpty(_videoFile))
        {
            row.Add(Path.GetFileNameWithoutExtension(_videoFile));
        }

        if (!string.IsNullOrEmpty(_imageFile))
        {
            row.Add(Path.GetFileNameWithoutExtension(_imageFile));
        }

        if (!string.IsNullOrEmpty(_audioFile))
        {
            row.Add(Path.GetFileNameWithoutExtension(_audioFile));
        }

        return string.Join("  •  ", row);
    }

    private readonly string _name;
    private readonly string _id;
    private readonly string[] _textList;
    private readonly string _videoFile;
    private readonly string _imageFile;
    private readonly string _audioFile;
    private readonly string _relatedTaskId;
    private string _infoText;
    private string _infoTextMultiLine;
    private string _selectionDisplayText;
}
