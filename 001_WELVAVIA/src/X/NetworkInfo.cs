/*
 * Declares an empty class with a default constructor and no state.
 */
namespace WELVAVIA.X
{
    public class NetworkInfo
    {
        public NetworkInfo()
        {
        }
    }
}
