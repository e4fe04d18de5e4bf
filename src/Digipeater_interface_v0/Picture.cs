/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Digipeater_interface_v0
{
    class Picture
    {
        public Picture()
        {
        }
    }
}
