/*
 * Asks how to handle project data when its location changes. CopyProjects becomes true for Copy
 * and false for Use, and stays null on Cancel or any other close.
 */
using Telerik.Windows.Controls;
namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class ProjectDataLocationDialog
    {
        internal bool? CopyProjects { get; private set; }

        public ProjectDataLocationDialog() => InitializeComponent();

        private void Copy_Click(object sender, System.Windows.RoutedEventArgs e) { CopyProjects = true; Close(); }
        private void Use_Click(object sender, System.Windows.RoutedEventArgs e) { CopyProjects = false; Close(); }
        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
    }
}
