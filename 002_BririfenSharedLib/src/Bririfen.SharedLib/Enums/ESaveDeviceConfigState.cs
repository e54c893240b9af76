/*
 * Stages of saving a device configuration: reading the values, deciding whether they can be saved,
 * then saving and its outcome.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum ESaveDeviceConfigState
    {
        NotRead
        , ReadValuesError
        , ValuesReadAndSavable
        , ValuesReadNotSavable
        , Saving
        , ConfigFileSaved
        , SaveConfigFileError
    }
}
