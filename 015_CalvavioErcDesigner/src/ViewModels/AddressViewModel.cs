/*
 * Plain settable holder pairing two integers: an original address and an address.
 */
namespace Calvavio.ErcDesigner.ViewModels
{
    public class AddressViewModel
    {
        public int OriginalAddress { get; set; }
        public int Address { get; set; }
    }
}
