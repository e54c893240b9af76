/*
 * States of a news check: unknown, up to date, news found or error.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum ENewsState
    {
        Unknown
        , UpToDate
        , WeGotNews
        , NewsError
    }
}
