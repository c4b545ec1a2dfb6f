/*
 * A phase, given as an integer id and a name.
 */
namespace BusinessApp.BLL.Objects
{
    public class PhaseDto
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
