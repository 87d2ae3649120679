/*
 * Pairs a DMX attribute name with its physical unit and a color.
 */
using System.Windows.Media;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DmxAttribute
    {
        public string Name { get; set; }
        public string PhysicalUnit { get; set; }
        public Color Color { get; set; }
    }
}
