/*
 * Declares two internal choice enums. RecoveryChoice offers Cancel, Restore or Original, and
 * SaveFailureChoice offers KeepEditing, Retry, SaveAs or Discard.
 */
using System.Windows;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Controls.RichTextBoxUI;
using Button = System.Windows.Controls.Button;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    internal enum RecoveryChoice
    {
        Cancel,
        Restore,
        Original
    }

    internal enum SaveFailureChoice
    {
        KeepEditing,
        Retry,
        SaveAs,
        Discard
    }
}
