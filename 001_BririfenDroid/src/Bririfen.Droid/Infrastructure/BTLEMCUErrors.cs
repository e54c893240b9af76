namespace Bririfen.Droid.Infrastructure
{
    /// <summary>
    /// Results of BTLEDeviceService.MCUUpdate.
    /// </summary>
    public static class BTLEMCUErrors
    {
        public const int NONE = 0;
    }
}
