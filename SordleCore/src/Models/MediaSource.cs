/*
 * Site that a title's source id belongs to.
 */
namespace Sordle.Core.Models;

public enum MediaSource
{
    MangaDex = 0,
    AniList = 1,
}
