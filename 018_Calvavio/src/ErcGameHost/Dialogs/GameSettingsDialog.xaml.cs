/*
 * Edits the game settings of GameInfoModel (language, skill level, team count and info) and sends
 * them to the core's game controller (SetGameSettings).
 */
using System.Globalization;
using System.Windows;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Models;

namespace Calvavio.ErcGameHost.Dialogs;

public partial class GameSettingsDialog : Window
{
    private readonly GameInfoModel _model;

    public GameSettingsDialog(GameInfoModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        languageBox.SelectedItem = model.Languages.FirstOrDefault(item => string.Equals(item, model.Language, StringComparison.OrdinalIgnoreCase));
        skillLevelBox.SelectedItem = model.SkillLevels.FirstOrDefault(item => string.Equals(item, model.SkillLevel, StringComparison.OrdinalIgnoreCase));
        teamCountBox.SelectedItem = model.TeamCount;
        teamInfoBox.Text = model.TeamInfo;
    }

    private async void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var attributes = new List<DtoTypedAttribute>();
        if (_model.LanguageChangeAvailable && languageBox.SelectedItem is string language)
            attributes.Add(DtoTypedAttribute.FromValue("Language", language));
        if (_model.SkillLevelChangeAvailable && skillLevelBox.SelectedItem is string skillLevel)
            attributes.Add(DtoTypedAttribute.FromValue("SkillLevel", skillLevel));
        if (_model.RequestTeamCount && teamCountBox.SelectedItem is int teamCount)
            attributes.Add(DtoTypedAttribute.FromValue("TeamCount", teamCount.ToString(CultureInfo.InvariantCulture)));
        if (_model.RequestTeamInfo)
            attributes.Add(DtoTypedAttribute.FromValue("TeamInfo", teamInfoBox.Text ?? ""));
        if (ConnectionService.Instance.ConnectionHubConnector is { } connector)
            await connector.EnqueueAction("GameController", ActionType.SetGameSettings, attributes.ToArray());
        DialogResult = true;
    }
}
