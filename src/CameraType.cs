/*
 * Defines camera types, each angle paired with a low-resolution variant.
 */
namespace SelsaLin
{
    //--------------------------------------------------------------------
    public enum CameraType
    {
        /// <summary>
        /// Listed first, so it is value zero and any unset CameraType defaults to it.
        /// </summary>
        CAMTYPE__ILLEGAL,
        CAMTYPE__NONE__,
        CAMTYPE180,
        CAMTYPE180LOWRES,
        CAMTYPE270,
        CAMTYPE270LOWRES,
        CAMTYPE360,
        CAMTYPE360LOWRES
    }
}
