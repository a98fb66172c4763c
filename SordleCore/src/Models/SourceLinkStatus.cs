/*
 * State of a link from a MangaDex manga to a source's manga.
 */
namespace Sordle.Core.Models;

public enum SourceLinkStatus
{
    Linked = 0,
    NotFound = 1,
    NeedsPick = 2,
    Ignored = 3,
}
