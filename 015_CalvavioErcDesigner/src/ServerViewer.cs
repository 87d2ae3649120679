/*
 * ServerViewer.IDPattern: the input mask of the Code columns in RoomOverviewViewer.xaml.
 * An empty mask takes any text.
 */
namespace Calvavio.ErcDesigner;

public static class ServerViewer
{
    public static readonly string IDPattern = "";
}
