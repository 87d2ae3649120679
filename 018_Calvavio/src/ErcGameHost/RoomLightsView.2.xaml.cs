using System.Windows.Controls;

namespace Calvavio.ErcGameHost;

/// <summary>Освещение игрового помещения.</summary>
public partial class RoomLightsView : UserControl
{
    /// <summary>Создаёт элемент управления.</summary>
    public RoomLightsView()
    {
        InitializeComponent();
    }
}
