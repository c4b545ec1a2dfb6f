/*
 * A stored item that pairs an integer ItemID with an ExternalID string.
 */
namespace Briretro.DAL.EF.DAL
{
    public class NB_Item
    {
        public int ItemID { get; set; }

        public string ExternalID { get; set; }
    }
}
