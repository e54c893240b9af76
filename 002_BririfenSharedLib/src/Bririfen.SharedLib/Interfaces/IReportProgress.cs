/*
 * Lets a long-running operation pass its progress to a listener as a float.
 */
using Bririfen.SharedLib.Enums;

namespace Bririfen.SharedLib.Interfaces
{
    public interface IReportProgress
    {
        void ReportProgress(float progress);
    }
}
