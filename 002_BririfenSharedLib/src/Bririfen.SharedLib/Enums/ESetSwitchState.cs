/*
 * Stages of setting a switch: init, saving, then saved or savenok.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum ESetSwitchState
    {
        init
        , saving
        , saved
        , savenok
    }
}
