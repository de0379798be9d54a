/*
 * Reply codes: STUNT_OK at zero, then try again or rejected.
 */
namespace WELVAVIA.X
{
    public enum STUNT_RESPONSE
    {
        STUNT_OK,
        STUNT_TRYAGAIN,
        STUNT_REJECTED
    }
}
